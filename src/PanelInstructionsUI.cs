/*
 * Drives the help panel: it opens the configured manual link, copies the application version and
 * starts a support email. The manual and email buttons are shown only when their settings are
 * non-empty.
 */
using UnityEngine;

public class PanelInstructionsUI : MonoBehaviour
{
    public GameObject Panel;
    public GameObject ButtonManual;
    public GameObject ButtonEmail;
    void Start ()
    {

    }

	void Update ()
    {

    }

    public void OpenWebManual()
    {
        if (!string.IsNullOrEmpty(Persistence.Instance.DbSystemInfo.ManualUrl))
        {
            Application.OpenURL(Persistence.Instance.DbSystemInfo.ManualUrl);
        }
    }

    public void OnCopyVersion()
    {
        GUIUtility.systemCopyBuffer = Application.version.Replace("dirty", "d");
        InfoPanel.ShowMessage("Version copied to clipboard");
    }

    public void OnEmailSupport()
    {
        // The version goes into the mail body after blank lines and a separator. Only the body is
        // URI-escaped; the subject is written already encoded.
        string body = "\n\n\n---\nVersion: " + Application.version.Replace("dirty", "d") + "\n\n"; 
        Application.OpenURL("mailto:" + Persistence.Instance.DbSystemInfo.SupportEmail + "?subject=Reveal4D%20Query&body=" + System.Uri.EscapeUriString(body));
    }

    public void OnClose()
    {
        Panel.SetActive(false);
    }
    public void ShowPanel()
    {
        ButtonEmail.SetActive(!string.IsNullOrEmpty(Persistence.Instance.DbSystemInfo.SupportEmail));
        ButtonManual.SetActive(!string.IsNullOrEmpty(Persistence.Instance.DbSystemInfo.ManualUrl));
        Panel.SetActive(true);
        Panel.transform.SetAsLastSibling();
    }
}
