// Stand-in for the ZenFulcrum Embedded Browser demo's HUDManager: there is no demo level or HUD
// here, so pausing only stops time and loading the browse level does nothing.
using UnityEngine;

namespace ZenFulcrum.EmbeddedBrowser
{
    public class HUDManager : MonoBehaviour
    {
        public static HUDManager Instance { get; private set; }

        public void Awake()
        {
            Instance = this;
        }

        public void Pause()
        {
            Time.timeScale = 0;
        }

        public void LoadBrowseLevel(bool force)
        {
        }
    }
}
