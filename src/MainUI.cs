/*
 * Switches the main toolbar between modes by showing or hiding its buttons and panels. SetupUI
 * records the mode in currentState and applies it, and UpdateUI reapplies that stored mode so the
 * buttons follow later changes to settings or to the loaded model. Visibility in NormalMode
 * depends on Customiser permissions, local mode, the offline setting and whether a survey meta is
 * loaded.
 */
using UnityEngine;
using UnityEngine.UI;

public class MainUI : MonoBehaviour
{
    public enum UIState
    {
        PrintScreen,
        Login,
        NormalMode,
        Lockdown
    }


    public Button ButtonSetupStandalone;
    public Button ButtonLoadRemote;
    public Button ButtonLoadLocal;
    public Button ButtonEditAnnotations;
    public Button ButtonShowStory;

    public Button ButtonLogin;
    public Button ButtonLogout;

    public Button ButtonInstructions;
    public Button ButtonQuit;
    public Button ButtonGoOnline;

    public Button ButtonCrs;

    public GameObject PanelTitle;
    public GameObject PanelInstructions;
    public GameObject AxisIndicator;

    /// <summary>
    /// Starts in Lockdown, so an UpdateUI call before any SetupUI call shows only Instructions and
    /// Quit.
    /// </summary>
    private UIState currentState = UIState.Lockdown;

    public void UpdateUI()
    {
        SetupUI(currentState);
    }
    public void SetupUI(UIState state)
    {
        currentState = state;
        // Login, Lockdown and NormalMode each set every button and panel explicitly, so they can
        // be entered in any order; only PrintScreen leaves some untouched.
        switch (state)
        {
            // Login differs from Lockdown only in showing the login button.
            case UIState.Login:

                ButtonSetupStandalone.gameObject.SetActive(false);
                ButtonEditAnnotations.gameObject.SetActive(false);
                ButtonShowStory.gameObject.SetActive(false);
                ButtonLoadRemote.gameObject.SetActive(false);
                ButtonLoadLocal.gameObject.SetActive(false);
                ButtonLogin.gameObject.SetActive(true);
                ButtonLogout.gameObject.SetActive(false);
                ButtonInstructions.gameObject.SetActive(true);
                ButtonQuit.gameObject.SetActive(true);

                PanelTitle.SetActive(false);
                PanelInstructions.SetActive(false);
                AxisIndicator.SetActive(false);
                ButtonGoOnline.gameObject.SetActive(false);
                ButtonCrs.gameObject.SetActive(false);
                break;

            case UIState.Lockdown:
                ButtonSetupStandalone.gameObject.SetActive(false);
                ButtonEditAnnotations.gameObject.SetActive(false);
                ButtonShowStory.gameObject.SetActive(false);
                ButtonLoadRemote.gameObject.SetActive(false);
                ButtonLoadLocal.gameObject.SetActive(false);
                ButtonLogin.gameObject.SetActive(false);
                ButtonLogout.gameObject.SetActive(false);
                ButtonInstructions.gameObject.SetActive(true);
                ButtonQuit.gameObject.SetActive(true);

                PanelTitle.SetActive(false);
                PanelInstructions.SetActive(false);
                AxisIndicator.SetActive(false);
                ButtonGoOnline.gameObject.SetActive(false);
                ButtonCrs.gameObject.SetActive(false);
                break;

            case UIState.NormalMode:

                ButtonSetupStandalone.gameObject.SetActive(Customiser.Instance.AllowBuildStandalone);
                ButtonEditAnnotations.gameObject.SetActive(Customiser.Instance.AllowAnnotationEditor);
                ButtonShowStory.gameObject.SetActive(Customiser.Instance.AllowStoryEditor);
                // The remote and local load buttons are mutually exclusive, chosen by LocalMode.
                ButtonLoadRemote.gameObject.SetActive(!Customiser.Instance.LocalMode);
                ButtonLoadLocal.gameObject.SetActive(Customiser.Instance.LocalMode);
                ButtonLogin.gameObject.SetActive(false);
                // Logout appears only for remote use while online; offline mode shows Go Online
                // instead.
                ButtonLogout.gameObject.SetActive(!Customiser.Instance.LocalMode && !Persistence.Instance.Settings.OfflineMode);
                ButtonGoOnline.gameObject.SetActive(Persistence.Instance.Settings.OfflineMode);
                ButtonInstructions.gameObject.SetActive(true);
                ButtonQuit.gameObject.SetActive(true);

                // The CRS button needs a loaded survey meta, so it appears on the next UpdateUI
                // call after a survey loads.
                if (ViewerModel.Instance.CurrentMeta != null)
                {
                    ButtonCrs.gameObject.SetActive(true);
                }
                else
                {
                    ButtonCrs.gameObject.SetActive(false);
                }

                // The title panel and the axis indicator are shown only in this mode.
                PanelTitle.SetActive(true);
                PanelInstructions.SetActive(false);
                AxisIndicator.SetActive(true);
                break;

            // PrintScreen hides only the title, the instructions and the axis indicator; the
            // toolbar buttons keep whatever the previous state set.
            case UIState.PrintScreen:
                PanelTitle.SetActive(false);
                PanelInstructions.SetActive(false);
                AxisIndicator.SetActive(false);
                break;
        }
    }
}
