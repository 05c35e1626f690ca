using UnityEngine;
using UnityEngine.UI;
using ZenFulcrum.EmbeddedBrowser;

namespace Assets.SurveyViewer.View
{
    /// <summary>
    /// A panel with an embedded browser (e.g. the message of the day), shown as a dialog at the
    /// left or right of the screen; closing it destroys the panel.
    /// </summary>
    public class BrowserViewUI : MonoBehaviour
    {
        public Browser browser;
        public Button buttonClose;

        protected Enabler enabler;

        public BrowserWindowType WindowType { get; private set; }

        protected virtual void Awake()
        {
            buttonClose.onClick.AddListener(OnClose);
        }

        public void SetComponents(Enabler enabler)
        {
            this.enabler = enabler;
            enabler.EnableAction(Enabler.Thing.Dialog);
        }

        public void SetPosition(BrowserPosition position)
        {
            bool left = position == BrowserPosition.Left;
            RectTransform rt = GetComponent<RectTransform>();
            rt.pivot = new Vector2(left ? 0f : 1f, 0.5f);
            rt.position = new Vector3(left ? 0f : Screen.width, Screen.height / 2f);
        }

        public virtual void SetWindowType(BrowserWindowType windowType)
        {
            WindowType = windowType;
        }

        public void OnClose()
        {
            Destroy(gameObject);
            enabler.EnableAction(Enabler.Thing.Ready);
        }
    }
}
