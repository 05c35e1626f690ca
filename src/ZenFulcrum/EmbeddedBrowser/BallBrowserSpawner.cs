/*
 * Registers itself as the host browser's handler for new-window requests, so each page the host
 * opens becomes a Browser on a rolling physics sphere. CreateBrowser builds the sphere with a
 * Rigidbody, scales it uniformly by size, places it at spawnPosition and returns its Browser for
 * the new page to load into.
 */
using System;
using UnityEngine;
using ZenFulcrum.EmbeddedBrowser;

namespace ZenFulcrum.EmbeddedBrowser
{
    /// <summary>
    /// Allows the spawning of another page as a ball that can roll around the map.
    /// Add this to the browser and it will hook into it's "window.open" event
    /// to perform the spawning.
    /// </summary>
    [RequireComponent(typeof(Browser))]
    public class BallBrowserSpawner : MonoBehaviour, INewWindowHandler
    {
        public Transform spawnPosition;
        public float size;

        public void Start()
        {
            var browser = GetComponent<Browser>();
            browser.SetNewWindowHandler(Browser.NewWindowAction.NewBrowser, this);
        }

        public Browser CreateBrowser(Browser parent)
        {
            var globeGameObj = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            globeGameObj.AddComponent<Rigidbody>();

            globeGameObj.transform.localScale = new Vector3(size, size, size);
            // Adds one random value of up to 0.01 on all three axes, so balls spawned at the same
            // point do not overlap exactly.
            globeGameObj.transform.position = spawnPosition.position + Vector3.one * UnityEngine.Random.value * 0.01f;

            var browser = globeGameObj.AddComponent<Browser>();
            // Clearing UIHandler leaves the ball's page with no input source from this setup.
            browser.UIHandler = null;
            // Gives each ball's page a fixed 110 by 110 size, whatever the sphere's scale.
            browser.Resize(110, 110);

            return browser;
        }
    }
}
