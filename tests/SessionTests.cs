// Signing in, the session and remote models (LoginUI, AssetBundleUI) in the start's scene, typed at
// the player console against the survey server replacement.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Assets.SurveyViewer.View;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static SurveyServerFixture;

// T3's server fixture on the sample data with a newer current viewer version (1.1, a warning title
// below 1.0.5): the data file is edited before the server reads it and put back after.
public class SessionServer : SurveyServerFixture
{
    /// <summary>
    /// The data folder is found from the folder of the fixture's assembly file (its CodeBase made a
    /// local path), so it moves with the build output; the cache test also reads wall.survey from
    /// here.
    /// </summary>
    public static readonly string Data = Path.Combine(Path.GetDirectoryName(new Uri(typeof(SurveyServerFixture).Assembly.CodeBase).LocalPath),
        "../../../SurveyServer/Debug/net48/data");
    /// <summary>
    /// Field initializers run before the base SurveyServerFixture constructor, so Edit has already
    /// rewritten data.json when that constructor runs; what is kept here is the text as it was
    /// before the edit.
    /// </summary>
    readonly string original = Edit();

    /// <summary>
    /// This body runs only after the base constructor has finished, so the edited data.json lasts
    /// just through it; writing the kept text back leaves the file as it was found.
    /// </summary>
    public SessionServer()
    {
        File.WriteAllText(Path.Combine(Data, "data.json"), original);
    }

    /// <summary>
    /// Reads data.json, sets three SystemInfo fields through a JObject, writes the result back and
    /// returns the unedited text; if the file has no SystemInfo object, the nested indexer yields
    /// null and the assignment throws, so the fixture cannot be built.
    /// </summary>
    static string Edit()
    {
        string file = Path.Combine(Data, "data.json"), text = File.ReadAllText(file);
        var data = JObject.Parse(text);
        data["SystemInfo"]["CurrentSurveyViewerVersion"] = "1.1.0.0";
        data["SystemInfo"]["SurveyViewerVersionShowWarning"] = "1.0.5.0";
        data["SystemInfo"]["VersionWarningMessage"] = "Please upgrade";
        // JObject.ToString writes indented JSON, not the file's own layout, which is why the raw
        // text is returned for restoring and not a re-serialised copy.
        File.WriteAllText(file, data.ToString());
        return text;
    }
}

/// <summary>
/// With ICollectionFixture, xUnit builds one SessionServer for every class in the "Session"
/// collection, passes it to their constructors and disposes it after the last; tests in one
/// collection never run in parallel, so they can share the server's data and call counts.
/// </summary>
[CollectionDefinition("Session")]
public class SessionCollection : ICollectionFixture<SessionServer>
{
}

[Collection("Session")]
public class SessionTests : ApiClientTestBase
{
    /// <summary>
    /// Instantiate names a copy after its prefab with "(Clone)" added, so this is the name the
    /// popup has in the scene.
    /// </summary>
    const string Popup = "PanelPopupMessage(Clone)";
    /// <summary>
    /// Read when the test is constructed, so Dispose can put back whatever version the test started
    /// with after tests set their own.
    /// </summary>
    readonly string version = Application.version;
    static ViewerSettings Settings => Persistence.Instance.Settings;

    public SessionTests(SessionServer server) : base(server)
    {
        SetApiUrl(server.ApiUrl);
        Application.version = "1.1.0.0";
        Reset();
        string cache = Path.Combine(Application.persistentDataPath, "Cache");
        if (Directory.Exists(cache))
        {
            Directory.Delete(cache, true);
        }
        Settings.AssetBundleCacheLocation = cache;
    }

    /// <summary>
    /// Undone in this order because tests may leave an unreachable URL, an older version or a saved
    /// session behind; the base class cleans up last.
    /// </summary>
    public override void Dispose()
    {
        Application.version = version;
        SetApiUrl(server.ApiUrl);
        Reset();
        base.Dispose();
    }

    /// <summary>
    /// Values of a first start: no saved session, RememberUser on (so a test's first click on
    /// toggleRememberMe turns it off), online, SurveyClass empty, and the lowest ignored version so
    /// any warning shows.
    /// </summary>
    static void Reset()
    {
        Settings.SavedCognitoUser = null;
        Settings.RememberUser = true;
        Settings.OfflineMode = false;
        Settings.SurveyClass = "";
        Settings.LastVersionIgnored = "0.0.0.0";
    }

    /// <summary>
    /// Every UI action goes through the player console's text commands; the returned text is what
    /// tests search with Assert.Contains.
    /// </summary>
    static string Console(string line) => PlayerConsole.Execute(line);
    /// <summary>
    /// GameObject.Find returns only active objects, so Shown is false for an object that is absent
    /// and for one that is inactive; a name with "/" is looked up as a path down the hierarchy.
    /// </summary>
    static bool Shown(string name) => GameObject.Find(name) != null;
    /// <summary>
    /// Throws if no active "Viewer" exists, so only read it while the scene is built.
    /// </summary>
    static Enabler.Thing Mode => GameObject.Find("Viewer").GetComponent<Enabler>().CurrentAction;
    /// <summary>
    /// Titles in the model's order, compared as whole arrays, so the order and count both matter.
    /// </summary>
    static string[] Surveys => ViewerModel.Instance.Surveys.Select(s => s.Title).ToArray();

    /// <summary>
    /// Fails the test with "timed out" when the fixture's WaitFor gives up.
    /// </summary>
    static void Until(Func<bool> done) => Assert.True(WaitFor(done), "timed out");

    // Signed in, working offline, locked down or refused.
    static void Settled() => Until(() => Shown("ButtonLogout") || Shown("ButtonGoOnline") || Shown(Popup) || Shown("UpgradeWarning"));

    // A new start of the viewer (as a new process: no surveys yet).
    static void Restart()
    {
        ViewerModel.Instance.Surveys.Clear();
        PlayerLoop.Reset();
        Scene.Build();
        // Lets one frame pass so the new scene has started before the test looks at it.
        Console("frames 1");
    }

    /// <summary>
    /// Returns after any outcome, because Settled also ends on a popup; "pw" is the password every
    /// successful sign-in here uses, while "" is refused.
    /// </summary>
    static void SignIn(string user, string password = "pw")
    {
        Console("type inputUsername " + user);
        Console("type inputPassword " + password);
        Console("click buttonSignIn");
        Settled();
    }

    /// <summary>
    /// Opens the remote survey list and loads the first entry; the wait ends when the list closes
    /// or shows its close button, so callers check the result themselves.
    /// </summary>
    static void Load()
    {
        Console("click ButtonLoadRemote");
        Console("click PanelSurveys/loadButton");
        Until(() => !Shown("PanelSurveys") || Shown("PanelSurveys/closeButton"));
    }

    /// <summary>
    /// admin sees both surveys and both customiser rights; the 30 days of offline time come from
    /// the system info that sign-in fetches.
    /// </summary>
    [Fact]
    public void SignInFromTheConsoleLoadsTheUserTheSystemInfoAndTheSurveys()
    {
        Restart();
        Assert.True(Shown("PanelLogin") && Shown("ButtonLogin"));
        Assert.Equal(Enabler.Thing.LoggedOut, Mode);

        SignIn("admin");
        Assert.True(Shown("ButtonLoadRemote") && !Shown("PanelLogin") && !Shown("ButtonLogin"));
        Assert.Equal(Enabler.Thing.Ready, Mode);
        Assert.Equal(new[] { "Harbour Wall", "Quarry Face" }, Surveys);
        Assert.Equal("admin", ViewerModel.Instance.CurrentUser.UserName);
        Assert.True(Customiser.Instance.AllowCrsManagement && Customiser.Instance.AllowAnnotationEditor);
        Assert.Equal("1.1.0.0", Persistence.Instance.DbSystemInfo.CurrentSurveyViewerVersion);
        Assert.Equal(TimeSpan.FromDays(30), Persistence.Instance.GetMaxOfflineTime());
        Assert.Equal("admin", Settings.UserName);
        Assert.Equal("admin", Settings.SavedCognitoUser.Username);
    }

    /// <summary>
    /// Reset leaves RememberUser on, so the first click turns it off and nothing is saved, though
    /// the user name stays filled in; the second click turns it back on, and the next start signs
    /// in with no typing at all.
    /// </summary>
    [Fact]
    public void TheSavedSessionSignsInAtStartOnlyWhenRemembered()
    {
        Restart();
        Console("click toggleRememberMe");
        SignIn("viewer");
        Assert.Null(Settings.SavedCognitoUser);
        Restart();
        Assert.True(Shown("PanelLogin") && Shown("ButtonLogin"));
        Assert.Equal("viewer", GameObject.Find("inputUsername").GetComponent<UnityEngine.UI.InputField>().text);

        Console("click toggleRememberMe");
        SignIn("viewer");
        Restart();
        Settled();
        Assert.True(Shown("ButtonLogout") && !Shown("PanelLogin"));
        Assert.Equal(new[] { "Harbour Wall" }, Surveys);
        Assert.Equal("viewer", ViewerModel.Instance.CurrentUser.UserName);
    }

    /// <summary>
    /// Both failures show the server's error text in the Canvas and save no session: an unknown
    /// user, then a known user with an empty password.
    /// </summary>
    [Fact]
    public void AFailedSignInShowsItsErrorAndStaysSignedOut()
    {
        Restart();
        SignIn("nobody");
        Assert.Contains("User Not Authorised: Unknown user nobody", Console("show Canvas"));
        Assert.True(Shown("PanelLogin") && Shown("ButtonLogin") && !Shown("ButtonLoadRemote"));
        Assert.Equal(Enabler.Thing.LoggedOut, Mode);
        Assert.Null(Settings.SavedCognitoUser);

        Restart();
        SignIn("admin", "");
        Assert.Contains("Incorrect username or password.", Console("show Canvas"));
        Assert.True(Shown("PanelLogin") && !Shown("ButtonLoadRemote"));
    }

    /// <summary>
    /// The first OK has no code and ends in an error popup; the same request with a code then
    /// succeeds, and the success message appears in PanelLogin.
    /// </summary>
    [Fact]
    public void AForgottenPasswordIsChangedWithTheEmailedCodeNotWithoutIt()
    {
        Restart();
        Console("type inputUsername admin");
        Console("click buttonForgotPassword");
        Until(() => Shown("inputCode"));
        Console("type inputNewPassword secret");
        Console("click buttonPasswordOK");
        Until(() => Shown(Popup));
        Assert.Contains("\"Error changing password\"", Console("show " + Popup));
        Console("type inputCode 123456");
        Console("click buttonPasswordOK");
        Until(() => Console("show PanelLogin").Contains("\"Password changed: sign in with the new password\""));
    }

    /// <summary>
    /// Counting OnLogout messages shows that one logout publishes exactly one; it clears the saved
    /// and the live session, the loaded model and the survey list.
    /// </summary>
    [Fact]
    public void LogoutForgetsTheSessionAndUnloadsTheModel()
    {
        int logouts = 0;
        PubSub.Hub.Default.Subscribe<OnLogout>(this, m => logouts++);
        Restart();
        SignIn("admin");
        Load();
        Assert.NotNull(ViewerModel.Instance.CurrentModel);

        Console("click ButtonLogout");
        Until(() => Shown("PanelLogin"));
        Assert.Equal(1, logouts);
        Assert.Null(Settings.SavedCognitoUser);
        Assert.Null(ApiClient.Instance.cognitoUser);
        Assert.Null(ViewerModel.Instance.CurrentModel);
        Assert.Empty(Surveys);
        Assert.True(Shown("ButtonLogin") && !Shown("ButtonLogout"));
        Assert.Equal(Enabler.Thing.LoggedOut, Mode);
    }

    [Fact]
    public void AnOlderViewerIsWarnedUntilIgnoredAndOneBelowTheOldestAllowedIsLockedDown()
    {
        Application.version = "1.0.0.0";
        Restart();
        SignIn("admin");
        var view = GameObject.Find("UpgradeWarning").GetComponent<UpgradePanelUI>();
        Assert.Equal(BrowserWindowType.UpgradeWarning, view.WindowType);
        Assert.Contains("textTitle: \"Please upgrade\"", Console("show UpgradeWarning"));
        Assert.True(Shown("ButtonLoadRemote"));
        Console("click buttonIgnore");
        Assert.Equal("1.1.0.0", Settings.LastVersionIgnored);
        Restart();
        Settled();
        Assert.False(Shown("UpgradeWarning"));

        Application.version = "0.9.0.0";
        Restart();
        Settled();
        view = GameObject.Find("UpgradeWarning").GetComponent<UpgradePanelUI>();
        Assert.Equal(BrowserWindowType.Upgrade, view.WindowType);
        Assert.False(Shown("buttonIgnore"));
        Assert.False(Shown("ButtonLoadRemote") || Shown("ButtonLogin") || Shown("PanelLogin"));
        Assert.Empty(Surveys);
    }

    /// <summary>
    /// FreePort gives a port with nothing listening, so after a restart every call is refused and
    /// the saved session falls back to offline mode with the cached surveys and model.
    /// </summary>
    [Fact]
    public void OfflineFromTheCacheWithinTheAllowedTimeAndLockedDownPastIt()
    {
        Restart();
        SignIn("viewer");
        Load();
        string unreachable = "http://127.0.0.1:" + FreePort() + "/v2";
        SetApiUrl(unreachable);
        Restart();
        Settled();
        Assert.True(Settings.OfflineMode && Shown("ButtonGoOnline") && !Shown("ButtonLogout"));
        Assert.Equal(new[] { "Harbour Wall" }, Surveys);
        // Offline, SurveyClass holds a time in ticks (the lines below write one), read here to
        // test that a later offline start keeps it.
        string first = Settings.SurveyClass;
        Load();
        Assert.Equal("Harbour wall", ViewerModel.Instance.CurrentMeta.Title);

        SetApiUrl(server.ApiUrl);
        Console("click ButtonGoOnline");
        Until(() => Shown("ButtonLogout"));
        Assert.False(Settings.OfflineMode);
        // Going online empties it, which is why the old value is written back by hand below.
        Assert.Equal("", Settings.SurveyClass);

        // Offline again, first at the time kept from before, then past the allowed 30 days.
        SetApiUrl(unreachable);
        Settings.SurveyClass = first;
        Restart();
        Settled();
        Assert.Equal(first, Settings.SurveyClass);
        // Ticks of local time 31 days ago, one day past the 30 that GetMaxOfflineTime gave for
        // this data.
        Settings.SurveyClass = (DateTime.Now - TimeSpan.FromDays(31)).Ticks.ToString();
        // Two starts in a row, so the lock-out must not clear itself on the next start.
        for (int start = 0; start < 2; start++)
        {
            Restart();
            Settled();
            Assert.Contains("Offline for too long", Console("show Canvas"));
            Assert.False(Shown("ButtonLoadRemote") || Shown("ButtonGoOnline") || Shown("ButtonLogin"));
            Assert.True(Shown("PanelLogin"));
            Assert.Empty(Surveys);
        }

        SetApiUrl(server.ApiUrl);
        // The way back is the Escape key and a normal sign-in once the server answers again.
        Console("key Escape");
        SignIn("viewer");
        Assert.True(Shown("ButtonLogout") && !Settings.OfflineMode);
    }

    /// <summary>
    /// The model file is cached next to a .hash file holding its quoted lower-case MD5; an
    /// unchanged hash means no download, and a changed file is fetched again.
    /// </summary>
    [Fact]
    public void ARemoteModelIsCachedWithItsHashOpenedFromTheCacheAndDownloadedAgainWhenChanged()
    {
        string source = Path.Combine(SessionServer.Data, "wall.survey"), cached = Path.Combine(Settings.AssetBundleCacheLocation, "wall.survey");
        byte[] original = File.ReadAllBytes(source);
        Restart();
        SignIn("admin");
        Load();
        Assert.Equal(original, File.ReadAllBytes(cached));
        Assert.Equal("\"" + Md5(original) + "\"", File.ReadAllText(Path.ChangeExtension(cached, ".hash")));
        Assert.Contains("HeadingText: \"Harbour wall\"", Console("show HeadingText"));

        // Any download rewrites the cached file and moves its time, so finding this old time again
        // after Load proves it was opened from the cache.
        var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(cached, old);
        Load();
        Assert.Equal(old, File.GetLastWriteTimeUtc(cached));
        try
        {
            byte[] changed = original.Concat(System.Text.Encoding.ASCII.GetBytes("# changed\n")).ToArray();
            File.WriteAllBytes(source, changed);
            Load();
            Assert.Equal(changed, File.ReadAllBytes(cached));
            Assert.Equal("\"" + Md5(changed) + "\"", File.ReadAllText(Path.ChangeExtension(cached, ".hash")));
            Assert.NotNull(ViewerModel.Instance.CurrentModel);
        }
        finally
        {
            // Puts the server's file back even when an assertion fails, because later tests load
            // it too.
            File.WriteAllBytes(source, original);
        }
    }

    [Fact]
    public void ACrsEditIsUploadedAndStillThereAfterReloading()
    {
        // The server is shared across the collection, so earlier tests' updates are counted too;
        // the wait below looks for exactly one more than this.
        int updates = server.CallCount("UpdateCrs admin -> Success");
        Restart();
        SignIn("admin");
        Load();
        Console("click ButtonCrs");
        Console("choose dropdownCRS 1");
        Console("click PanelCrs/buttonEdit");
        Console("type inputCrsTitle Harbour grid (edited)");
        Console("click PanelEditCrs/buttonOK");
        Until(() => server.CallCount("UpdateCrs admin -> Success") == updates + 1);

        Restart();
        Settled();
        Load();
        Console("click ButtonCrs");
        Console("choose dropdownCRS 1");
        Assert.Contains("dropdownCRS: 1/3 \"Harbour grid (edited)\"", Console("show PanelCrs"));
    }

    /// <summary>
    /// Pier asks the server directly for survey 1, so it sees what was uploaded and not the
    /// viewer's copy; SingleOrDefault gives null once the CRS is deleted and throws if two titles
    /// start with "Pier".
    /// </summary>
    [Fact]
    public void TheManagePanelAddsEditsAndDeletesAChildCrsOnTheServerAtUpload()
    {
        Crs Pier() => Run(() => Api.GetSurvey(1)).Crss.SingleOrDefault(c => c.Title.StartsWith("Pier"));
        // kind is the row of the available transforms to drag (0 gives Translate, 4 gives RotateZ
        // here), and row names the new item's input plus the value to type into it.
        void Step(int kind, string row)
        {
            Console("click buttonEditTransform");
            Console($"drag PanelEditTransform/listAvailableTransforms {kind} PanelEditTransform/listTransforms 9");
            Console("type PanelEditTransform/listTransforms/Content/PanelTransformListItem" + row);
            Console("click PanelEditTransform/buttonOK");
        }
        // Ends when the server has counted one more successful call and the upload button is no
        // longer disabled, so the next step starts from an idle panel.
        void Upload(string call)
        {
            int calls = server.CallCount(call + " admin -> Success");
            Console("click buttonUpload");
            Until(() => server.CallCount(call + " admin -> Success") == calls + 1 && !Console("show PanelManageCrs").Contains("buttonUpload\" (disabled)"));
        }
        // The CRS panel's list once the server's notices are in.
        void Crss(string expected)
        {
            Console("click PanelManageCrs/buttonClose");
            Console("click ButtonCrs");
            // The CRS list updates only when the server's change notices arrive, so it is chosen
            // and read again until the expected text shows.
            Until(() => (Console("choose dropdownCRS 2") + Console("show PanelCrs/dropdownCRS")).Contains(expected));
        }
        Restart();
        SignIn("admin");
        Load();
        Console("click ButtonCrs");
        Console("click buttonManageCrs");
        Console("click buttonNewChildCrs");
        Console("click PanelEditParentCrs/buttonOK");
        // An empty title is refused before any transform can be edited.
        Assert.Contains("\"Please enter a title\"", Console("show PanelInfo"));
        Console("type PanelEditParentCrs/inputCrsTitle Pier grid");
        Console("click PanelEditParentCrs/buttonOK");
        Step(0, "Translate(Clone)/inputTranslate 1,2,3");
        string shown = Console("show PanelManageCrs");
        Assert.Contains("dropdownChildCrss: 0/2 \"Pier grid\"", shown);
        Assert.Contains("listTransforms: [PanelTransformListItemTranslate(Clone)]", shown);
        Upload("CreateCrs");
        // Created under CRS 1 with the one translation typed as 1,2,3.
        Assert.Equal(new Vector3(1f, 2f, 3f), ((TranslateTransformStep)Pier().Conversion.TransformSteps.Single()).Translation);
        Assert.Equal(1, Pier().Parent.CrsId);

        Console("click buttonEditChildCrs");
        Console("type PanelEditParentCrs/inputCrsTitle Pier grid 2");
        Console("click PanelEditParentCrs/buttonOK");
        Step(4, "RotateZ(Clone)/inputRotate 45");
        Upload("UpdateCrs");
        Assert.Equal("Pier grid 2", Pier().Title);
        // The rotation is the second step, after the translation already there.
        Assert.Equal(45f, ((RotateAboutAxisTransformStep)Pier().Conversion.TransformSteps[1]).Angle);
        Crss("dropdownCRS: 2/4 \"Pier grid 2\"");

        // The panel's lists come from the surveys as signed in.
        Restart();
        Settled();
        Load();
        Console("click ButtonCrs");
        Console("click buttonManageCrs");
        // Picks the child again from the lists loaded at sign-in, then deletes its transform and
        // the CRS itself, uploading each.
        Console("choose dropdownChildCrss 1");
        Console("click buttonDeleteTransform");
        Console("click OK");
        Upload("UpdateCrs");
        Assert.Empty(Pier().Conversion.TransformSteps);
        Console("click buttonDeleteChildCrs");
        Console("click OK");
        Upload("DeleteCrs");
        Assert.Null(Pier());
        // With Pier gone, the list is back to three and index 2 is Chart datum.
        Crss("dropdownCRS: 2/3 \"Chart datum\"");
    }

    /// <summary>
    /// Lower-case hex, two digits per byte, the form the .hash file holds inside quotes.
    /// </summary>
    static string Md5(byte[] bytes)
    {
        using (var md5 = MD5.Create())
        {
            return string.Concat(md5.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }
    }
}
