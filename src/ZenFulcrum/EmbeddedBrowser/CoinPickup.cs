/*
 * Spins the child named Vis about its own up axis. When a collider with a PlayerInventory enters,
 * it either credits one coin or, for a massive coin, asks HUDManager to load the browse level
 * without crediting a coin; either way the coin object is destroyed.
 */
using UnityEngine;

namespace ZenFulcrum.EmbeddedBrowser
{
    /// <summary>
    /// Allows us to destroy a coin if it's touched by a PlayerInventory object.
    /// Put on a prefab trigger collider.
    /// </summary>
    public class CoinPickup : MonoBehaviour
    {
        /// <summary>
        /// The suppped coin spins for fun
        /// </summary>
        public float spinSpeed = 20;

        private Transform coinVis;

        public bool isMassive = false;

        public void Start()
        {
            // The prefab needs a direct child named Vis, since Update uses it every frame.
            coinVis = transform.Find("Vis");
        }

        public void Update()
        {
            // At the default 20 degrees per second, a frame at 60 fps turns the coin about 0.33
            // degrees.
            coinVis.transform.rotation *= Quaternion.AngleAxis(Time.deltaTime * spinSpeed, Vector3.up);
        }

        public void OnTriggerEnter(Collider other)
        {
            var inventory = other.GetComponent<PlayerInventory>();
            if (!inventory)
            {
                return;
            }

            if (this.isMassive)
            {
                HUDManager.Instance.LoadBrowseLevel(false);
            }
            else
            {
                inventory.AddCoin();
            }
            GameObject.Destroy(this.gameObject);
        }
    }
}
