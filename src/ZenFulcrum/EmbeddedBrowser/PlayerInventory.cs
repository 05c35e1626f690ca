/*
 * Counts the player's coins and exposes the most recently awakened instance through Instance.
 * AddCoin increments the count, then raises coinCollected with the new total.
 */
using UnityEngine;

namespace ZenFulcrum.EmbeddedBrowser
{
    public class PlayerInventory : MonoBehaviour
    {
        public static PlayerInventory Instance { get; private set; }

        public HUDManager hud;

        /// <summary>
        /// Pick up coins; increments mus count.
        /// </summary>
        public event System.Action<int> coinCollected = (int coins) => { };

        public int NumCoins { get; private set; }

        public void Awake()
        {
            PlayerInventory.Instance = this;
        }

        public void AddCoin()
        {
            this.NumCoins++;
            // The event starts with an empty handler, so it holds at least one handler even with
            // no subscribers.
            this.coinCollected(this.NumCoins);
        }
    }
}
