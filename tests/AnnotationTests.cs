// Annotations on screen and in the editor (AnnotationController, AnnotationObject, Plot3dPoly,
// AnnotationShapeEditor) in the start's scene, typed at the player console. The sample standalone
// survey has annotation A above its clipping plane (so hidden) and B on the box's front face at
// screen (960, 270) with HTML notes and a closed outline of 12 drawn points.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test prepares files or settings, calls Start, then drives the viewer with console command
/// strings given to Run, checking either the scene's objects or the text that Show returns for a
/// named part of the UI.
/// </summary>
public class AnnotationTests : StartTest
{
    static AnnotationController Controller => GameObject.Find("Viewer").GetComponent<AnnotationController>();
    static Enabler.Thing Mode => GameObject.Find("Viewer").GetComponent<Enabler>().CurrentAction;
    /// <summary>
    /// Single throws when no annotation or more than one carries the label, so a missing or
    /// duplicated label fails the test here rather than later.
    /// </summary>
    static Annotation Find(string label) => Controller.annotations.Single(a => a.ButtonText == label);
    static AnnotationObject Marker(string label) => Find(label).gameObject.GetComponent<AnnotationObject>();
    /// <summary>
    /// The marker counts as shown only while its panelButton is active in the hierarchy, so a
    /// hidden parent hides it as well.
    /// </summary>
    static bool Shown(string label) => Marker(label).panelButton.activeInHierarchy;
    /// <summary>
    /// Every LineRenderer in the scene; the tests use it to check which outlines are drawn, with
    /// Single wherever exactly one is expected.
    /// </summary>
    static LineRenderer[] Lines => UnityEngine.Object.FindObjectsOfType<LineRenderer>();

    // Clicks on the model a quarter second apart, so none is taken for a double click.
    static void Points(params int[] xy)
    {
        // xy holds x,y pairs: Points(1300, 200, 1700, 200) clicks (1300, 200) and then (1700,
        // 200). An odd count throws when it reads the missing y.
        for (int i = 0; i < xy.Length; i += 2)
            Run($"click-at {xy[i]} {xy[i + 1]}", "frames 20");
    }

    [Fact]
    public void MarkersSitOnTheirPointsAndHideWhenClippedBehindTheModelOrByCtrlH()
    {
        Start();
        Run("frames 2");
        // Within 2 pixels of B's screen point, so the marker follows its model point and not
        // merely its panel.
        Near(new Vector3(960f, 270f, 0f), Marker("B").transform.position, 2f);
        Assert.True(Shown("B"));
        Assert.False(Shown("A"));
        // Shift+F and then F are checked as a pair, one frame after each key: B's marker is hidden
        // after the first and back after the second.
        Run("key LeftShift+F", "frames 1");
        Assert.False(Shown("B"));
        Run("key F", "frames 1");
        Assert.True(Shown("B"));
        // Ctrl+H twice: after the first press the Annotations listing has no panelButton line at
        // all, and after the second it has B's again with its label. A's is not looked for, since
        // it stays clipped.
        Run("key LeftControl+H");
        Assert.DoesNotContain("panelButton", Show("Annotations"));
        Run("key LeftControl+H");
        Assert.Contains("panelButton \"B\"", Show("Annotations"));
    }

    [Fact]
    public void OnlyAnnotationsInACrsTheModelConvertsGetAMarkerAtTheConvertedPoint()
    {
        // The model converts CRS 2 (one metre off along y) as well as its own; none converts CRS 3.
        string meta = Path.Combine(Surveys, "windows", "box.json");
        // If box.json does not end its CRS map with exactly this text, Replace changes nothing, no
        // entry 2 is added, and the checks on C below fail.
        File.WriteAllText(meta, File.ReadAllText(meta).Replace("\"TransformSteps\": [] } }",
            "\"TransformSteps\": [] }, \"2\": { \"TransformSteps\": [ { \"Type\": \"Translate\", \"Translation\": { \"x\": 0, \"y\": -1, \"z\": 0 } } ] } }"));
        // Single-quoted JSON. C's point (2, 1, 0.5) in CRS 2 is expected to land on B's screen
        // point once converted, while D has no position and a CRS that nothing converts.
        File.WriteAllText(Path.Combine(Surveys, "box.annotations"),
            "[ { 'ButtonText': 'C', 'Position': { 'x': 2, 'y': 1, 'z': 0.5 }, 'NativeCrsId': 2 }, { 'ButtonText': 'D', 'NativeCrsId': 3 } ]");
        Start();
        Run("frames 2");
        // D is dropped altogether rather than placed at a default point, so only C is in the
        // controller's list.
        Assert.Equal(new[] { "C" }, Controller.annotations.Select(a => a.ButtonText));
        Near(new Vector3(960f, 270f, 0f), Marker("C").transform.position, 2f);
    }

    [Fact]
    public void AClickTogglesTheShapesCtrlShiftHHidesThemAllAndAClippingChangeRedrawsThem()
    {
        Start();
        Run("frames 2");
        Assert.Equal(12, Lines.Single().positionCount);
        // A click on B's marker hides its shapes, leaving no LineRenderer at all.
        Run("click-at 960 270");
        Assert.Empty(Lines);
        // A click away, a click on B and a click away again bring back a single outline, drawn
        // closed.
        Run("click-at 1500 900", "click-at 960 270", "click-at 1500 900");
        Assert.True(Lines.Single().loop);
        // Ctrl+Shift+H twice removes the outline and then restores it with all 12 points.
        Run("key LeftControl+LeftShift+H");
        Assert.Empty(Lines);
        Run("key LeftControl+LeftShift+H");
        Assert.Equal(12, Lines.Single().positionCount);
        // Flipped, the sample's plane clips the lower half of the box: B and its outline instead of A.
        Run("key T", "mouse 960 540", "frames 1", "click-at 960 540", "click-at 960 540 right", "click FlipClippingPlane", "frames 1");
        // After the flip the outline object is still there but holds no points, unlike a
        // toggled-off shape, which leaves no LineRenderer.
        Assert.Equal(0, Lines.Single().positionCount);
        Assert.True(Shown("A") && !Shown("B"));
    }

    [Fact]
    public void HoveringShowsTheLabelAndAClickOpensTheNotesUntilAClickOutside()
    {
        Start();
        // Hovering alone: one frame after the pointer moves onto B, its hover text is in the
        // listing.
        Run("mouse 960 270", "frames 1");
        Assert.Contains("textHover: \"Front face\"", Show("Annotations"));
        // A click on the marker opens the notes panel and puts the viewer in Dialog mode. A click
        // away closes the panel and returns the viewer to Ready.
        Run("click-at 960 270");
        Assert.Contains("panelNotes/textTitle: \"Front face\"", Show("Annotations"));
        Assert.Equal(Enabler.Thing.Dialog, Mode);
        Run("click-at 1500 900");
        Assert.DoesNotContain("panelNotes", Show("Annotations"));
        Assert.Equal(Enabler.Thing.Ready, Mode);
    }

    [Fact]
    public void TheEditorAddsAnAnnotationPlacedByAClickAndAShapeOfClickedPoints()
    {
        // With the editor disallowed, the main panel lists no ButtonEditAnnotations, yet sending
        // ToggleAnnotationEditor still opens the editor.
        Customiser.Instance.AllowAnnotationEditor = false;
        Start();
        Assert.DoesNotContain("ButtonEditAnnotations", Show("PanelMain"));
        Run("send AnnotationEditor ToggleAnnotationEditor", "click ButtonAddAnnotation", "click ButtonSetAnnotationPosition");
        // One click on the model after ButtonSetAnnotationPosition fixes the new annotation's
        // point. The label typed next renames it to G.
        Points(1500, 300);
        Run("type InputAnnotationLabel G", "type InputAnnotationHover Gate post");
        var g = Find("G");
        // G's stored point is in model coordinates and is checked to 0.01. Its marker is checked
        // to 2 pixels of the clicked screen point.
        Near(new Vector3(2f, 1f, 0.556f), g.Position, 0.01f);
        Near(new Vector3(1500f, 300f, 0f), Marker("G").transform.position, 2f);
        Assert.Equal("Gate post", Marker("G").textHover.text);

        Run("click buttonAddShape", "click buttonEditShape");
        Assert.Contains("buttonEditShape \"Stop Editing\"", Show("PanelAnnotationEditor"));
        // Four points are clicked and the last, (1500, 450), is deleted, leaving three.
        Points(1300, 200, 1700, 200, 1700, 400, 1500, 450);
        Run("click buttonDeleteLastPoint");
        Assert.Equal(3, g.Shapes[0].Points.Count);
        // The drawn line holds 12 positions for those three points, so positionCount is not the
        // number of clicked points.
        Assert.Equal(12, Lines.Single(l => l.gameObject == g.Shapes[0].gameObject).positionCount);
        // 00FF00FF is opaque green. Filling renames the shape's object and gives it a mesh with at
        // least one triangle.
        Run("click ToggleIsFilled", "click PanelShapeColour", "type Hex 00FF00FF");
        Assert.Equal(Color.green, g.Shapes[0].Colour);
        Assert.Equal("AnnotationFilledPolygon", g.Shapes[0].gameObject.name);
        Assert.True(g.Shapes[0].gameObject.GetComponent<MeshFilter>().sharedMesh.triangles.Length > 0);
        // Once only shapes being edited are shown, B's first shape is left without a GameObject.
        Run("click ToggleOnlyShowShapesBeingEdited");
        Assert.Null(Find("B").Shapes[0].gameObject);
    }

    [Fact]
    public void SaveWritesTheModelsFileAndADesktopCopyThatLoadReadsBackWithPopupsForBadFiles()
    {
        string desktop = Path.Combine(Data, "Desktop"), saved = Path.Combine(desktop, "currentmodel.annotations");
        Directory.CreateDirectory(desktop);
        // The desktop is a folder under Data. The finally block clears the variable and deletes
        // the folder even when an assertion fails.
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
        try
        {
            Start();
            // One save writes currentmodel.annotations on the desktop and box.annotations under
            // Data, and the two texts must match exactly.
            Run("send AnnotationEditor ToggleAnnotationEditor", "type InputAnnotationHover Top corner", "click buttonSave");
            Assert.Contains("\"HoverLabel\":\"Top corner\"", File.ReadAllText(saved));
            Assert.Equal(File.ReadAllText(saved), File.ReadAllText(Path.Combine(Data, "box.annotations")));

            // Delete leaves only B until the saved file is loaded back.
            Run("click buttonDelete");
            Assert.Equal(new[] { "B" }, Controller.annotations.Select(a => a.ButtonText));
            Run("click buttonLoad");
            // The load dialog opens with the desktop folder in its text field.
            Assert.Contains("Text: \"" + desktop + "\"", Show("PanelEnterText"));
            // A path with .none appended does not exist and gives "File not found". A single JSON
            // object instead of a list gives the format message. Escape is pressed before each new
            // try.
            Run("type PanelEnterText/Text " + saved + ".none", "click PanelEnterText/OK", "frames 1");
            Assert.Contains("textMessage: \"File not found\"", Show("PanelPopupMessage(Clone)"));
            File.WriteAllText(saved + ".json", "{ \"HoverLabel\": \"one\" }");
            Run("key Escape", "click buttonLoad", "type PanelEnterText/Text " + saved + ".json", "click PanelEnterText/OK", "frames 1");
            Assert.Contains("properly formatted json list of annotations", Show("PanelPopupMessage(Clone)"));
            Run("key Escape", "click buttonLoad", "type PanelEnterText/Text " + saved, "click PanelEnterText/OK");
            Assert.Equal("Top corner", Find("A").HoverLabel);
            // Two annotations, not three: loading the saved A and B does not add B a second time,
            // and A comes back with its edited hover label.
            Assert.Equal(2, Controller.annotations.Count);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null);
            Directory.Delete(desktop, true);
        }
    }
}

// A server of its own: these tests change its data.
public class AnnotationServer : SurveyServerFixture
{
}

/// <summary>
/// xUnit gives every test in the AnnotationServer collection one shared AnnotationServer, separate
/// from the fixture of the SurveyServer collection.
/// </summary>
[CollectionDefinition("AnnotationServer")]
public class AnnotationServerCollection : ICollectionFixture<AnnotationServer>
{
}

// The editor and the server's notices on the server survey "Harbour Wall" (Bollard, Crack locked).
[Collection("AnnotationServer")]
public class AnnotationServerTests : ApiClientTestBase
{
    public AnnotationServerTests(AnnotationServer server) : base(server)
    {
        // Points the viewer's API at this collection's server before each test runs.
        SurveyServerFixture.SetApiUrl(server.ApiUrl);
    }

    /// <summary>
    /// Runs each console line through PlayerConsole.Execute and joins the outputs, so a show
    /// command's listing comes back as one string.
    /// </summary>
    static string Type(params string[] lines) => string.Concat(lines.Select(PlayerConsole.Execute));
    static bool Shown(string name) => GameObject.Find(name) != null;
    static AnnotationController Controller => GameObject.Find("Viewer").GetComponent<AnnotationController>();
    static string[] Labels => Controller.annotations.Select(a => a.ButtonText).ToArray();
    /// <summary>
    /// Fails with "timed out" when WaitFor gives up before done returns true.
    /// </summary>
    static void Until(Func<bool> done) => Assert.True(SurveyServerFixture.WaitFor(done), "timed out");

    // A new start signed in as the user, with the survey's model loaded.
    static void SignInAndLoad(string user)
    {
        // Forgets any saved Cognito user, resets the player loop and builds the scene again, so
        // each call starts from a new start rather than the previous test's state.
        Persistence.Instance.Settings.SavedCognitoUser = null;
        PlayerLoop.Reset();
        Scene.Build();
        Type("frames 1", "type inputUsername " + user, "type inputPassword pw", "click buttonSignIn");
        Until(() => Shown("ButtonLogout"));
        Type("click ButtonLoadRemote", "click PanelSurveys/loadButton");
        // The model counts as loaded once the controller holds any annotation.
        Until(() => Controller.annotations.Count > 0);
    }

    // Another client of the server, signed in as admin.
    string Other(string command, string body = null)
    {
        using (var client = new System.Net.WebClient { Proxy = null })
        {
            // A fixed token prefix followed by an expiry 600 seconds from now, in Unix seconds.
            client.Headers["Authorization"] = "id.YWRtaW4." + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600);
            // Without a body the command is a GET; with one it is a PUT of the body, as
            // UpdateAnnotations and CreateCrs need.
            return body == null ? client.DownloadString(server.ApiUrl + "/" + command) : client.UploadString(server.ApiUrl + "/" + command, "PUT", body);
        }
    }

    [Fact]
    public void TheEditorSyncsAddedAndDeletedAnnotationsAndLocksOnlyWhatIsUploaded()
    {
        SignInAndLoad("admin");
        // Ring is added only in the viewer, and choosing index 0 selects Bollard.
        Type("click ButtonEditAnnotations", "click ButtonAddAnnotation", "type InputAnnotationLabel Ring", "choose DropdownAnnotations 0");
        Assert.Equal("Bollard", Labels[0]);
        Type("click PanelAnnotationEditor/buttonDelete");
        // Ring is not yet on the server, so its lock is refused with a request to upload first.
        Type("choose DropdownAnnotations " + Array.IndexOf(Labels, "Ring"), "click PanelAnnotationEditor/buttonLock");
        Assert.Contains("Upload changes first before locking", Type("show PanelInfo"));
        Type("click PanelAnnotationEditor/buttonUpload");
        Until(() => Type("show PanelInfo").Contains("Annotations Synced"));
        // After the upload the server has Ring with a positive id and no Bollard, so the delete
        // was sent too. Only then does the lock take.
        var stored = SurveyServerFixture.Run(() => Api.GetSurvey(1)).Annotations;
        Assert.Contains(stored, a => a.ButtonText == "Ring" && a.AnnotationId > 0);
        Assert.DoesNotContain(stored, a => a.ButtonText == "Bollard");
        Type("click PanelAnnotationEditor/buttonLock");
        Until(() => SurveyServerFixture.Run(() => Api.GetSurvey(1)).Annotations.Single(a => a.ButtonText == "Ring").IsLocked);
    }

    [Fact]
    public void AfterALockWhoseNoticeReplacesTheAnnotationTheEditorStaysOnItAndOffersUnlock()
    {
        // Steps is added on the server before sign-in, so it is among the loaded annotations.
        Other("UpdateAnnotations", "{ 'SurveyId': 1, 'Annotations': [ { 'AnnotationId': -1, 'ButtonText': 'Steps', 'NativeCrsId': 1 } ] }");
        SignInAndLoad("admin");
        int steps = Array.IndexOf(Labels, "Steps");
        Type("click ButtonEditAnnotations", "choose DropdownAnnotations " + steps);
        // Another user's lock comes first: its notice replaces the annotation before this lock returns.
        Other("ChangeAnnotationLock?surveyid=1&isLocked=true&annotaionid=" + Controller.annotations[steps].AnnotationId);
        // Waits until the other client's lock notice has reached the viewer and marked Steps
        // locked.
        Until(() => Controller.annotations[steps].IsLocked);
        Type("click PanelAnnotationEditor/buttonLock");
        // The editor ends with the unlock button and the dropdown still on Steps, even though the
        // notice replaced the annotation.
        Until(() => Type("show PanelAnnotationEditor").Contains("buttonUnlock"));
        Assert.Contains("DropdownAnnotations: " + steps, Type("show PanelAnnotationEditor"));
    }

    [Fact]
    public void TheServerRefusesALockChangeFromAUserWithoutThePermission()
    {
        SignInAndLoad("viewer");
        Type("click ButtonEditAnnotations", "choose DropdownAnnotations " + Array.IndexOf(Labels, "Crack"));
        // The viewer lacks the lock permission, so no unlock button is offered for Crack.
        Assert.DoesNotContain("buttonUnlock", Type("show PanelAnnotationEditor"));
        // Sending OnUnlock directly goes around the missing button, so the server's refusal comes
        // back as a popup with its message.
        Type("send AnnotationEditor OnUnlock");
        Until(() => Shown("PanelPopupMessage(Clone)"));
        Assert.Contains("\"User does not have permission to change lock\"", Type("show PanelPopupMessage(Clone)"));
    }

    [Fact]
    public void ANoticeForEachTableReachesTheViewer()
    {
        SignInAndLoad("admin");
        // A text notice (sent again until the viewer's websocket, opened after sign-in, is there).
        Until(() =>
        {
            server.PostNotice("Tide at two");
            return SurveyServerFixture.WaitFor(() => Type("show PanelPopupMessage(Clone)").Contains("Tide at two"), 1);
        });
        // The text notice pops up with the info icon.
        Assert.Contains("Icon: icons8-info-48", Type("show PanelPopupMessage(Clone)"));
        Type("click ButtonLoadRemote");
        // Each later notice follows a change made by the admin client (a CRS, an annotation, a
        // survey, a bundle meta), and each is awaited before the next change.
        Other("CreateCrs", "{ 'SurveyId': 1, 'crs': { 'Title': 'Quay', 'Parent': { 'CrsId': 1 }, 'Conversion': { 'TransformSteps': [] } } }");
        Until(() => ViewerModel.Instance.CurrentMeta.CRSs.Any(c => c.Title == "Quay"));
        Other("UpdateAnnotations", "{ 'SurveyId': 1, 'Annotations': [ { 'AnnotationId': -1, 'ButtonText': 'Buoy', 'NativeCrsId': 1 } ] }");
        Until(() => Labels.Contains("Buoy"));
        Other("CreateSurvey?surveytitle=Dock&groupid=1");
        // Dropdown listings read value/count: 0/3 is the first of three surveys once Dock exists,
        // and 0/2 the first of two models once Wall 2's meta is added.
        Until(() => Type("show PanelSurveys/dropdownSurveys").Contains("0/3"));
        Other("CreateAssetBundleMeta?surveyid=1&assetbundlemetajson=" + Uri.EscapeDataString("{ 'Title': 'Wall 2', 'FileName': 'wall.survey', 'UnityVersion': '2020.3.20f1', 'CRSs': [ { 'CrsId': 1 } ] }"));
        Until(() => Type("show PanelSurveys/dropdownModels").Contains("0/2"));
    }
}
