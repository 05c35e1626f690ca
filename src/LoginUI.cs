/*
 * The sign-in panel and the session: signs in with the saved session at start or with the typed
 * credentials, loads the user, the system info (version check, offline allowance, message of the
 * day) and the surveys, signs out, and works offline from the cache when the server cannot be
 * reached, for no longer than the server allows. Its password dialog (a new password, or a code
 * and a new password) shares the panel with the sign-in controls.
 */
using Assets.SurveyViewer.Utils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

public class LoginUI : MonoBehaviour
{
    public MainUI mainUI;
    public Enabler enabler;
    public ViewerController viewerController;
    public AssetCache assetCache;
    public GameObject panelLogin;
    public Text status;
    public InputField inputUsername;
    public InputField inputPassword;
    public Toggle toggleRememberMe;
    public Button buttonSignIn;
    public Button buttonForgotPassword;
    public Button buttonClose;
    public Text textPasswordTitle;
    public InputField inputCode;
    public InputField inputNewPassword;
    public Button buttonPasswordOK;
    public Button buttonPasswordCancel;

    /// <summary>
    /// Set by ShowPasswordDialog and null while the sign-in controls show; OnPasswordOK awaits it
    /// with the code, the new password and the typed username.
    /// </summary>
    private TripleStringDelegate onPasswordOK;

    private static ViewerSettings Settings => Persistence.Instance.Settings;

    void Start()
    {
        // In local mode there is no sign-in: the panel just hides.
        if (Customiser.Instance.LocalMode)
        {
            HidePanel();
        }
        else
        {
            StartSession();
        }
    }

    /// <summary>
    /// Signs in with the saved session when it is remembered, else asks for the credentials.
    /// </summary>
    private async void StartSession()
    {
        var savedUser = Settings.SavedCognitoUser;
        if (Settings.RememberUser && savedUser != null && savedUser.IsValid())
        {
            HidePanel();
            mainUI.SetupUI(MainUI.UIState.Login);
            enabler.EnableAction(Enabler.Thing.LoggedOut);
            // The Initialise task is awaited inside SignIn's try, so a failure of that task goes
            // through OnSignInFailed like any other sign-in error.
            await SignIn(ApiClient.Instance.Initialise(savedUser));
        }
        else
        {
            ShowPanel();
        }
    }

    public void ShowPanel()
    {
        ShowPanel(MainUI.UIState.Login);
    }

    private void ShowPanel(MainUI.UIState state)
    {
        mainUI.SetupUI(state);
        enabler.EnableAction(Enabler.Thing.LoggedOut);
        inputUsername.text = Settings.UserName;
        inputPassword.text = "";
        toggleRememberMe.isOn = Settings.RememberUser;
        // A null title returns the panel to the sign-in controls and drops any pending password
        // action.
        ShowPasswordDialog(null, false, null);
        SetStatus("");
        panelLogin.SetActive(true);
        panelLogin.transform.SetAsLastSibling();
    }

    public void HidePanel()
    {
        panelLogin.SetActive(false);
    }

    // With a title: the password dialog (askCode adds the emailed code); without: the sign-in controls.
    private void ShowPasswordDialog(string title, bool askCode, TripleStringDelegate onOK)
    {
        bool password = title != null;
        onPasswordOK = onOK;
        foreach (Component c in new Component[] { inputUsername, inputPassword, toggleRememberMe, buttonSignIn, buttonForgotPassword })
        {
            c.gameObject.SetActive(!password);
        }
        foreach (Component c in new Component[] { textPasswordTitle, inputNewPassword, buttonPasswordOK, buttonPasswordCancel })
        {
            c.gameObject.SetActive(password);
        }
        // The code field follows askCode on its own; callers pass false with a null title, so it
        // hides with the rest of the dialog.
        inputCode.gameObject.SetActive(askCode);
        textPasswordTitle.text = title ?? "";
        inputCode.text = "";
        inputNewPassword.text = "";
    }

    private void SetStatus(string text)
    {
        status.text = text;
    }

    public async void OnSignIn()
    {
        await Login(inputUsername.text, inputPassword.text, toggleRememberMe.isOn);
    }

    public async Task Login(string username, string password, bool rememberMe)
    {
        SetStatus("Signing in...");
        try
        {
            await ApiClient.Instance.Login(username, password);
        }
        catch (SurveyServerException e) when (e.ErrorCode == ApiUtils.ErrorCode.ChangePasswordRequired)
        {
            SetStatus("");
            // The lambda keeps the exception's ErrorDetails to answer the server's new-password
            // challenge; once it is answered, Login runs again with the new password and the same
            // remember choice.
            ShowPasswordDialog("A new password is required", false, async (code, newPassword, user) =>
            {
                await ApiClient.Instance.RespondToNewPasswordRequired(e.ErrorDetails, user, newPassword);
                await Login(user, newPassword, rememberMe);
            });
            return;
        }
        catch (Exception e)
        {
            // Any other failure either switches to offline work or is reported; OnSignInFailed
            // decides which.
            OnSignInFailed(e);
            return;
        }
        // Settings change only after a successful login; the session is saved only when Remember
        // me is ticked, and cleared otherwise.
        Settings.UserName = username;
        Settings.RememberUser = rememberMe;
        Settings.SavedCognitoUser = rememberMe ? ApiClient.Instance.GetSavedCognitoUser() : null;
        // Login is already done, so SignIn gets a completed task and goes straight to loading the
        // user.
        await SignIn(Task.CompletedTask);
    }

    public async void OnForgotPassword()
    {
        string username = inputUsername.text;
        try
        {
            await ApiClient.Instance.ForgotPassword(username);
            // On OK the code and new password are confirmed for the typed username, then the
            // sign-in controls return with a prompt.
            ShowPasswordDialog("Enter the code sent to you and a new password", true, async (code, newPassword, user) =>
            {
                await ApiClient.Instance.ConfirmForgotPassword(code, newPassword, user);
                ShowPasswordDialog(null, false, null);
                SetStatus("Password changed: sign in with the new password");
            });
        }
        catch (Exception e)
        {
            ReportError("Error resetting password", e);
        }
    }

    public async void OnPasswordOK()
    {
        try
        {
            // A failed action leaves the dialog open for another try; in the new-password path
            // only the challenge answer can fail here, as Login catches its own errors.
            await onPasswordOK(inputCode.text, inputNewPassword.text, inputUsername.text);
        }
        catch (Exception e)
        {
            ReportError("Error changing password", e);
        }
    }

    public void OnPasswordCancel()
    {
        ShowPasswordDialog(null, false, null);
    }

    // Completes a sign-in: the user and permissions, the system info and version check, the surveys.
    private async Task SignIn(Task signIn)
    {
        try
        {
            // Any failure from here on, including that of the passed task, ends in OnSignInFailed.
            await signIn;
            var api = ApiClient.Instance;
            var user = await api.GetCurrentUser();
            ViewerModel.Instance.CurrentUser = user;
            // The user's permissions switch the editor and management features on or off.
            Customiser.Instance.AllowAnnotationEditor = user.HasPermission(User.PermissionsAllowAnnotationsEdit);
            Customiser.Instance.AllowStoryEditor = user.HasPermission(User.PermissionsAllowStoryEdit);
            Customiser.Instance.AllowBuildStandalone = user.HasPermission(User.PermissionsBuildStandalone);
            Customiser.Instance.AllowCrsManagement = user.HasPermission(User.PermissionsAllowCrsManagement);

            var info = await api.GetSystemInfo();
            Persistence.Instance.DbSystemInfo = info;
            Persistence.Instance.SetMaxOfflineDays(info.MaxOfflineDays);
            // Online again: the offline allowance starts afresh next time
            Settings.OfflineMode = false;
            // An empty SurveyClass is what WorkOffline checks before it restarts the offline
            // clock.
            Settings.SurveyClass = "";

            HidePanel();
            // A client older than the oldest allowed version is locked down with the upgrade view
            // and gets no surveys.
            if (!VersionUtils.IsThisVersionCompatible(info.OldestAllowedSurveyViewerVersion))
            {
                mainUI.SetupUI(MainUI.UIState.Lockdown);
                enabler.EnableAction(Enabler.Thing.LoggedOut);
                viewerController.ShowUpgradeView(info.ReleaseNotesUrl, BrowserPosition.Left, info.CurrentSurveyViewerVersion, BrowserWindowType.Upgrade, null);
                return;
            }

            ViewerModel.Instance.Surveys = await api.GetSurveys();
            mainUI.SetupUI(MainUI.UIState.NormalMode);
            enabler.EnableAction(Enabler.Thing.Ready);

            // The upgrade warning shows when the server's current version is newer than this
            // client and is not the one last ignored; its message is passed only when the client
            // is also older than SurveyViewerVersionShowWarning.
            if (VersionUtils.IsVersionGreaterThanClient(info.CurrentSurveyViewerVersion) && info.CurrentSurveyViewerVersion != Settings.LastVersionIgnored)
            {
                viewerController.ShowUpgradeView(info.ReleaseNotesUrl, BrowserPosition.Right, info.CurrentSurveyViewerVersion, BrowserWindowType.UpgradeWarning,
                    VersionUtils.IsVersionGreaterThanClient(info.SurveyViewerVersionShowWarning) ? info.VersionWarningMessage : null);
            }
            // The message of the day shows at most once per calendar day: if it was shown at
            // 09:00, a sign-in at 17:00 the same day skips it.
            if (!string.IsNullOrEmpty(info.MotdUrl) && Settings.LastTimeMotdShown.Date != DateTime.Now.Date)
            {
                Settings.LastTimeMotdShown = DateTime.Now;
                viewerController.ShowBrowserView(info.MotdUrl, BrowserPosition.Left, BrowserWindowType.Motd);
            }
        }
        catch (Exception e)
        {
            OnSignInFailed(e);
        }
    }

    private void OnSignInFailed(Exception e)
    {
        // Exceptions that are not SurveyServerException give a null code and are reported.
        var code = (e as SurveyServerException)?.ErrorCode;
        if (code == ApiUtils.ErrorCode.FailedToInitialiseApiClient || code == ApiUtils.ErrorCode.ErrorConnectingToInternet)
        {
            WorkOffline(e);
        }
        else
        {
            ReportError("Error signing in", e);
            // The saved session is dropped, so the next start asks for credentials instead of
            // retrying it.
            Settings.SavedCognitoUser = null;
            ShowPanel();
        }
    }

    // The server cannot be reached: the cached surveys can be used until the offline time runs out.
    private void WorkOffline(Exception e)
    {
        List<Survey> cached = assetCache.GetCacheSurveys();
        // Offline work needs cached surveys; with none, the error is shown together with the
        // sign-in form.
        if (cached.Count == 0)
        {
            ReportError("Cannot reach the server", e);
            ShowPanel();
            return;
        }
        if (string.IsNullOrEmpty(Settings.SurveyClass))
        {
            Persistence.Instance.SetFirstOfflineTime();
        }
        Settings.OfflineMode = true;

        // A negative span (now before the first offline time) or one past the allowance locks the
        // viewer: with seven days allowed, a first offline time eight days ago is refused.
        var offlineTime = DateTime.Now - Persistence.Instance.GetFirstOfflineTime();
        if (offlineTime < TimeSpan.Zero || offlineTime > Persistence.Instance.GetMaxOfflineTime())
        {
            PopupMessageUI.ShowMessage("Offline for too long", "The viewer has worked offline for longer than allowed: sign in to the server to carry on.", TextMessageType.Error);
            ShowPanel(MainUI.UIState.Lockdown);
            return;
        }

        HidePanel();
        // The cached surveys replace the server's list.
        ViewerModel.Instance.Surveys = cached;
        mainUI.SetupUI(MainUI.UIState.NormalMode);
        enabler.EnableAction(Enabler.Thing.Ready);
        InfoPanel.ShowMessage("Working offline: the server cannot be reached", 10);
    }

    public void GoOnline()
    {
        // Clearing the flag and rerunning StartSession signs in with a remembered session, or else
        // shows the form.
        Settings.OfflineMode = false;
        StartSession();
    }

    public async void Logout()
    {
        try
        {
            await ApiClient.Instance.Logout();
        }
        catch (Exception e)
        {
            // A failed server logout is reported, but the local sign-out still goes ahead.
            ReportError("Error signing out", e);
        }
        // Local sign-out drops the session, the loaded model and the survey list, then publishes
        // OnLogout to other listeners.
        Settings.SavedCognitoUser = null;
        assetCache.UnloadCurrent();
        ViewerModel.Instance.Surveys = new List<Survey>();
        PubSub.Hub.Default.Publish(new OnLogout());
        ShowPanel();
    }

    private static void ReportError(string title, Exception e)
    {
        // Server errors are formatted by ApiUtils.ReportError; any other exception shows its
        // message.
        PopupMessageUI.ShowMessage(title, e is SurveyServerException s ? ApiUtils.ReportError(s) : e.Message, TextMessageType.Error);
    }
}
