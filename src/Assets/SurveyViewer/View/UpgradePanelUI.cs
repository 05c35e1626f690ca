using UnityEngine.UI;

namespace Assets.SurveyViewer.View
{
    /// <summary>
    /// The browser panel telling of a newer viewer version. An optional upgrade (UpgradeWarning)
    /// can be ignored, which stores the version so that it is not offered again.
    /// </summary>
    public class UpgradePanelUI : BrowserViewUI
    {
        public Text textTitle;
        public Text textClientVersion;
        public Text textNewVersion;
        public Button buttonIgnore;

        public string LatestVersion;

        protected override void Awake()
        {
            base.Awake();
            buttonIgnore.onClick.AddListener(OnIgnore);
        }

        public override void SetWindowType(BrowserWindowType windowType)
        {
            base.SetWindowType(windowType);
            buttonIgnore.gameObject.SetActive(windowType == BrowserWindowType.UpgradeWarning);
        }

        public void SetTitle(string title)
        {
            textTitle.text = title;
        }

        public void SetClientVersion(string version)
        {
            textClientVersion.text = version;
        }

        public void SetNewVersion(string version)
        {
            textNewVersion.text = version;
        }

        public void OnIgnore()
        {
            Persistence.Instance.Settings.LastVersionIgnored = LatestVersion;
            OnClose();
        }
    }
}
