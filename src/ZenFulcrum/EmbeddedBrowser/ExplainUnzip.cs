/*
 * Hooks the browser's load and fetch-error events. A page that loads with status 404 is replaced
 * by the HTML from the ExplainUnzip text resource, the HUD is paused if one exists, and time scale
 * is then set to 1. An ERR_ABORTED fetch error queues an empty page replacer with argument 1.
 */
using UnityEngine;

namespace ZenFulcrum.EmbeddedBrowser
{
    /// <summary>
    /// Some pages require the game to be unzipped.
    /// This class redirects those pages to a message explaining that
    /// instead.
    /// </summary>
    [RequireComponent(typeof(Browser))]
    public class ExplainUnzip : MonoBehaviour
    {
        public void Start()
        {
            Browser browser = GetComponent<Browser>();
            browser.onLoad += (data) =>
            {
                // The cast expects the load data to carry a numeric status entry.
                if ((int)data["status"] == 404)
                {
                    //show message explaining to the user how to get resources if we're in the editor and don't have 'em.
                    browser.LoadHTML(Resources.Load<TextAsset>("ExplainUnzip").text);
                    if (HUDManager.Instance)
                    {
                        HUDManager.Instance.Pause();
                    }
                    // Runs after Pause, so time scale ends at 1 whatever Pause set it to.
                    Time.timeScale = 1;
                }
            };

            browser.onFetchError += (data) =>
            {
                if ((string)data["error"] == "ERR_ABORTED")
                {
                    browser.QueuePageReplacer(()=> { }, 1);
                }
            };
        }
    }
}
