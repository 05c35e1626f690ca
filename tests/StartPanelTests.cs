/*
 * Works the start's panels through console commands: display and settings toolbars, instructions,
 * the CRS panel with its edit, new and delete flows, the manage panel, and dragging. Server
 * failures come from two helpers: a refused URL fails a call at once, and a listener that never
 * answers keeps a call pending until the test stops it. While a call is pending the panels show
 * the local change; once it fails, the change is undone and an error popup appears. Choices and
 * panel positions are checked to survive Restart.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

// The start's panels: display, settings and toolbars, instructions, the CRS panels and dragging.
public class StartPanelTests : StartTest
{
    /// <summary>
    /// Paths of the edit panel's list of chosen steps and its palette of available steps, used in
    /// drag and type commands.
    /// </summary>
    const string Steps = "PanelEditCrs/listTransforms", Palette = "PanelEditCrs/listAvailableTransforms";

    /// <summary>
    /// Orthographic size is half the viewport height, so a height of 10 gives 5.
    /// </summary>
    static float OrthoSize => Camera.main.orthographicSize;

    // No server session: the viewer's calls to the server are refused at once.
    static void NoServer() => SurveyServerFixture.SetApiUrl("http://127.0.0.1:" + SurveyServerFixture.FreePort() + "/v2");

    // A server that takes the viewer's calls and answers none: they fail once it stops.
    static TcpListener SilentServer()
    {
        // Port 0 lets the OS choose a free port; connections are queued but never answered, so
        // requests hang until Stop, which the caller must call.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        SurveyServerFixture.SetApiUrl("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/v2");
        return listener;
    }

    /// <summary>
    /// Fails with "no popup" if none appears before WaitFor gives up.
    /// </summary>
    static string Popup()
    {
        Assert.True(SurveyServerFixture.WaitFor(() => GameObject.Find("PanelPopupMessage(Clone)") != null), "no popup");
        return Show("PanelPopupMessage(Clone)");
    }

    [Fact]
    public void TheDisplayPanelSetsProjectionOrthoHeightAndNormalMix()
    {
        Start();
        string shown = Run("click ToggleOrthographicCamera", "show");
        // The first click turns orthographic off, which disables the height input.
        Assert.Contains("perspective", shown);
        Assert.Contains("ToggleOrthographicCamera: off", shown);
        Assert.Contains("InputOrthoHeight: \"2\" (disabled)", shown);

        Run("click ToggleOrthographicCamera", "type InputOrthoHeight 10", "click ButtonSetOrthoHeight");
        Assert.Equal(5f, OrthoSize);
        // 17.78 is 10 times 16/9, the window's aspect ratio.
        Assert.Contains("\"Viewport Size: 17.78m x 10.00m\"", Info());
        // 0.005 is refused, so the size stays 5.
        Run("type InputOrthoHeight 0.005", "click ButtonSetOrthoHeight");
        Assert.Equal(5f, OrthoSize);
        // Return in the field applies it like the button: 6 gives 3.
        Run("type InputOrthoHeight 6", "click InputOrthoHeight", "key Return");
        Assert.Equal(3f, OrthoSize);
        // Under unit 1 the same height reads 6000.
        Assert.Contains("InputOrthoHeight: \"6000\"", Run("choose dropdownUnits 1", "show PanelDisplay"));

        Assert.Contains("\"Normal mix 50%\"", Run("slide SliderNormalMix 0.5", "show PanelInfo"));
    }

    [Fact]
    public void SettingsChooseUnitsClipboardFormatAndToolbarsThatOpenOrHideThemselves()
    {
        Start();
        var display = (RectTransform)GameObject.Find("PanelDisplay").transform;
        var settings = (RectTransform)GameObject.Find("PanelSettings").transform;
        Assert.Contains("TextUnits: \"ft (x'y\")\"", Run("choose dropdownUnits 4", "choose DropdownClipFormat 1", "show PanelDisplay"));

        // With the pointer at the left edge, the display toolbar's button reads ">"; clicking
        // shows "<" and opens it to x 0, and a second click closes it back to -200.
        Assert.Contains("ButtonOpenClose \">\"", Run("mouse 5 500", "frames 1", "show PanelDisplay"));
        Assert.Contains("ButtonOpenClose \"<\"", Run("click PanelDisplay/ButtonOpenClose", "show PanelDisplay"));
        Assert.Equal(0f, display.anchoredPosition.x);
        Run("click PanelDisplay/ButtonOpenClose");
        Assert.Equal(-200f, display.anchoredPosition.x);
        Run("mouse 1915 500", "frames 1", "click PanelSettings/ButtonOpenClose");
        // The settings toolbar is anchored at the right edge, hence pivot x 1.
        Assert.Equal(1f, settings.pivot.x);

        // Autohide: no buttons; a toolbar opens while the pointer is at its edge.
        Assert.DoesNotContain("ButtonOpenClose", Run("click ToggleAutoMode", "mouse 5 500", "frames 1", "show"));
        Assert.Equal(0f, display.anchoredPosition.x);
        Run("mouse 960 540", "frames 1");
        Assert.Equal(-200f, display.anchoredPosition.x);

        // Unit, clipboard format and autohide are all kept across a start.
        Restart();
        string shown = Show();
        Assert.Contains("dropdownUnits: 4/5", shown);
        Assert.Contains("DropdownClipFormat: 1/3", shown);
        Assert.Contains("ToggleAutoMode: on", shown);
    }

    [Fact]
    public void InstructionsCopyTheVersionAndOfferTheManualAndEmailWhenKnown()
    {
        Start(false);
        var log = new List<string>();
        // OpenURL calls appear in the log as "OpenURL" lines, collected here in order.
        Application.logMessageReceived += (text, stack, type) => { if (text.StartsWith("OpenURL")) log.Add(text); };
        string shown = Run("click ButtonInstructions", "show PanelInstructions");
        Assert.Contains("Panel Canvas/PanelInstructions", shown);
        // The manual and email buttons are left out while the system info has no manual URL or
        // support email.
        Assert.DoesNotContain("ButtonManual", shown);
        Assert.DoesNotContain("ButtonEmail", shown);
        // The clipboard holds the version with a trailing newline.
        Assert.Equal(Application.version + "\n", Run("click ButtonCopyVersion", "clipboard"));
        Assert.Contains("\"Version copied to clipboard\"", Info());
        Assert.Contains("inactive: PanelInstructions", Run("click PanelInstructions/ButtonClose", "show PanelInstructions"));

        Persistence.Instance.DbSystemInfo.ManualUrl = "https://example.com/manual";
        Persistence.Instance.DbSystemInfo.SupportEmail = "help@example.com";
        Run("click ButtonInstructions", "click ButtonManual", "click ButtonEmail");
        Assert.Equal("OpenURL https://example.com/manual", log[0]);
        // The email link's subject and body are URL-encoded, with the body holding the version.
        Assert.StartsWith("OpenURL mailto:help@example.com?subject=Reveal4D%20Query&body=", log[1]);
        Assert.Contains("Version:%20" + Application.version, log[1]);
    }

    [Fact]
    public void ChoosingACrsMovesTheModelAndTheCameraAndIsKeptForTheModel()
    {
        Start();
        string shown = Run("click ButtonCrs", "show PanelCrs");
        // The native CRS comes first, of three, shown with a "[Native CRS]" prefix.
        Assert.Contains("dropdownCRS: 0/3 \"[Native CRS] Sample box\"", shown);
        Assert.Contains("textNotes: \"As surveyed\"", shown);
        Assert.DoesNotContain("buttonManageCrs", shown);

        // Site grid is the model moved by (10, 0, 5): the camera stays on the same model point.
        shown = Run("choose dropdownCRS 1", "show PanelCrs");
        Assert.Contains("position (10012, 6, 0)", shown);
        Assert.Contains("textParent: \"Box model\"", shown);
        // The camera's position in CRS coordinates is shown in the panel, and the model itself
        // moves.
        Near(new Vector3(10f, 5f, 0f), ViewerModel.Instance.CurrentModel.transform.position);
        // Closed, the panel gives the keys back to the camera.
        Assert.Contains("rotation (90, 270, 0)", Run("click PanelCrs/buttonClose", "key T", "show"));

        Restart();
        // The chosen CRS is restored for this model on the next start.
        Assert.Equal("Site grid", ViewerModel.Instance.CurrentCrs.Title);
        Near(new Vector3(10f, 5f, 0f), ViewerModel.Instance.CurrentModel.transform.position);
    }

    [Fact]
    public void EditingACrsRefusesBadFieldsAndStepsAndEndsInTheServersError()
    {
        var server = SilentServer();
        Start();
        // Unchanged, nothing is sent: the panel is not busy.
        Assert.Contains("dropdownCRS: 1/3 \"Site grid\"\n", Run("click ButtonCrs", "choose dropdownCRS 1", "click buttonEdit", "click PanelEditCrs/buttonOK", "show PanelCrs"));
        string shown = Run("click buttonEdit", "show PanelEditCrs");
        Assert.Contains("inputCrsTitle: \"Site grid\"", shown);
        Assert.Contains("textBaseCrs: \"Box model\"", shown);
        Assert.Contains("inputTranslate: \"10.000 , 0.000 , 5.000\"", shown);

        // Typing with no text empties the title, which is refused.
        Run("type inputCrsTitle", "click PanelEditCrs/buttonOK");
        Assert.Contains("\"Please enter a title\"", Info());
        Run("type inputCrsTitle Site grid 2", "type inputCrsNotes Moved", "choose PanelEditCrs/dropdownUnits 2");

        // A scale row from the palette (which keeps its own), a zero scale refused, then put first.
        Run($"drag {Palette} 1 {Steps} 1", $"type {Steps}/Content/PanelTransformListItemScale(Clone)/inputScale 1,0,1", "click PanelEditCrs/buttonOK");
        Assert.Contains("\"Invalid text in transform step\"", Info());
        // Dragging row 0 to position 1 puts the scale first; a palette row dropped on "-" is then
        // removed again.
        Run($"type {Steps}/Content/PanelTransformListItemScale(Clone)/inputScale 2,2,2", $"drag {Steps} 0 {Steps} 1");
        Run($"drag {Palette} 2 {Steps} 2", $"drag {Steps} 2 - 0");
        shown = Show("PanelEditCrs");
        Assert.Contains("listTransforms: [PanelTransformListItemScale(Clone), PanelTransformListItemTranslate(Clone)]", shown);
        // The palette still lists Scale after its row was dragged out.
        Assert.Contains("listAvailableTransforms: [PanelTransformListItemTranslate(Clone), PanelTransformListItemScale(Clone), PanelTransformListItemRotateX(Clone)", shown);

        shown = Run("click PanelEditCrs/buttonOK", "show PanelCrs");
        Assert.Contains("dropdownCRS: 1/3 \"Site grid 2\"", shown);
        Assert.Contains("textNotes: \"Moved\"", shown);
        Assert.Contains("textCrsUnits: \"ft\"", shown);
        Near(new Vector3(10f, 5f, 0f), ViewerModel.Instance.CurrentModel.transform.position);
        // The edit shows at once (scale 2) while the silent server holds the request.
        Near(Vector3.one * 2f, ViewerModel.Instance.CurrentModel.transform.localScale);
        // Stopping the listener makes the pending request fail.
        server.Stop();
        shown = Popup();
        Assert.Contains("textTitle: \"Error updating CRS\"", shown);
        Assert.Contains("textMessage: \"Initial contact to server failed: ", shown);
        // The refused edit is undone.
        shown = Show("PanelCrs");
        Assert.Contains("dropdownCRS: 1/3 \"Site grid\"\n", shown);
        Assert.Contains("textNotes: \"Site origin\"", shown);
        // Title, notes and scale all return to their earlier values.
        Near(Vector3.one, ViewerModel.Instance.CurrentModel.transform.localScale);
    }

    [Fact]
    public void ANewCrsDerivesFromTheChosenOneAndEndsInTheServersError()
    {
        // Calls are refused at once, so the error follows OK without waiting.
        NoServer();
        Start();
        // Cancel leaves the selection as it was.
        Assert.Contains("dropdownCRS: 0/3", Run("click ButtonCrs", "click buttonNew", "click PanelEditCrs/buttonCancel", "show PanelCrs"));
        string shown = Run("click buttonNew", "show PanelEditCrs");
        Assert.Contains("inputCrsTitle: \"\"", shown);
        // A new CRS starts empty, based on the chosen one.
        Assert.Contains("textBaseCrs: \"Box model\"", shown);
        Assert.Contains("listTransforms: []", shown);
        // Row 6 of the palette is Euler.
        Run("type inputCrsTitle Turned", $"drag {Palette} 6 {Steps} 0", $"type {Steps}/Content/PanelTransformListItemEuler(Clone)/inputEuler 0,90,0", "click PanelEditCrs/buttonOK");
        Assert.Contains("textTitle: \"Error updating CRS\"", Popup());
        Assert.Contains("dropdownCRS: 0/3 \"[Native CRS] Sample box\"\n", Show("PanelCrs"));
    }

    [Fact]
    public void DeletingACrsIsRefusedForTheNativeOneAndOneWithADerivedCrsElseAsked()
    {
        var server = SilentServer();
        Start();
        // The native CRS cannot be deleted: its button is not interactable.
        Assert.Contains("not interactable: buttonDelete", Run("click ButtonCrs", "click buttonDelete"));
        Run("choose dropdownCRS 1", "click buttonDelete");
        Assert.Contains("\"Can't delete a CRS with a derived CRS\"", Info());
        string shown = Run("choose dropdownCRS 2", "click buttonDelete", "show PanelQuestion");
        Assert.Contains("OK \"Yes\"", shown);
        Assert.Contains("Cancel \"No\"", shown);
        Assert.Contains("textMessage: \"Are you sure you want to delete CRS: Site grid turned\"", shown);
        // No keeps the selection.
        Assert.Contains("dropdownCRS: 2/3", Run("click Cancel", "show PanelCrs"));

        // Yes removes the entry at once and selects its parent, Site grid.
        Assert.Contains("dropdownCRS: 1/2 \"Site grid\"", Run("click buttonDelete", "click OK", "show PanelCrs"));
        Assert.Equal("Site grid", ViewerModel.Instance.CurrentCrs.Title);
        server.Stop();
        Assert.Contains("textTitle: \"Error updating CRS\"", Popup());
        // The refused delete puts the entry back.
        Assert.Contains("dropdownCRS: 1/3 \"Site grid\"\n", Show("PanelCrs"));
    }

    [Fact]
    public void TheManagePanelListsSurveysModelsAndCrssAndEditsTheParentAndANewTransform()
    {
        Start();
        // Gives the manage panel one survey to list; taking the conversion off CRS 2 gives it a
        // child with no transform.
        ViewerModel.Instance.Surveys.Add(ViewerModel.Instance.CurrentSurvey);
        ViewerModel.Instance.CurrentMeta.CRSs[2].Conversion = null;
        string shown = Run("send Viewer ManageCrs", "show PanelManageCrs");
        Assert.Contains("dropdownSurveys: 0/1 \"Sample box\"", shown);
        Assert.Contains("dropdownModels: 0/1 \"Sample box\"", shown);
        Assert.Contains("dropdownParentCrss: 0/3 \"Box model\"", shown);
        Assert.Contains("dropdownChildCrss: 0/1 \"Site grid\"", shown);
        // The child's translation is shown read-only here.
        Assert.Contains("inputTranslate: \"10.000 , 0.000 , 5.000\" (disabled)", shown);

        shown = Run("click buttonEditParentCrs", "show PanelEditParentCrs");
        Assert.Contains("inputCrsNotes: \"As surveyed\"", shown);
        shown = Run("type PanelEditParentCrs/inputCrsTitle Model", "click PanelEditParentCrs/buttonOK", "show PanelManageCrs");
        Assert.Contains("dropdownParentCrss: 0/3 \"Model\"", shown);
        // The parent's title changes in the model's own CRS list.
        Assert.Equal("Model", ViewerModel.Instance.CurrentMeta.CRSs[0].Title);

        // A child CRS without a conversion gets a new transform.
        shown = Run("choose dropdownParentCrss 1", "show PanelManageCrs");
        Assert.Contains("dropdownChildCrss: 0/1 \"Site grid turned\"", shown);
        Assert.DoesNotContain("buttonNewTransform\" (disabled)", shown);
        // Row 3 of the palette is RotateY.
        Run("click buttonNewTransform", "drag PanelEditTransform/listAvailableTransforms 3 PanelEditTransform/listTransforms 0");
        Assert.Contains("listTransforms: [PanelTransformListItemRotateY(Clone)]", Show("PanelEditTransform"));
        Run("type PanelEditTransform/listTransforms/Content/PanelTransformListItemRotateY(Clone)/inputRotate 90", "click PanelEditTransform/buttonOK");
        // OK closes the transform panel and leaves the manage panel open.
        Assert.Contains("inactive: PanelEditTransform", Show("PanelEditTransform"));
        Assert.Contains("Panel Canvas/PanelManageCrs", Show("PanelManageCrs"));
    }

    [Fact]
    public void TheManagePanelNeverEditsOrDeletesAHeaderRow()
    {
        Start();
        ViewerModel.Instance.Surveys.Add(ViewerModel.Instance.CurrentSurvey);
        // Orphaned CRSs appear under the parent dropdown's index 2, after a header row.
        ViewerModel.Instance.CurrentSurvey.OrphanedCrss = new List<Crs> { new Crs { Title = "Lost" } };
        var errors = new List<string>();
        Application.logMessageReceived += (text, stack, type) => { if (type == LogType.Exception) errors.Add(text); };
        // The header row is child 0, and it is selected.
        Assert.Contains("dropdownChildCrss: 0/2 \"--Orphaned CRSs--\"", Run("send Viewer ManageCrs", "choose dropdownParentCrss 2", "show PanelManageCrs"));
        string shown = Run("click buttonEditChildCrs", "click buttonDeleteChildCrs", "click buttonNewTransform", "click PanelEditTransform/buttonOK", "show");
        Assert.DoesNotContain("PanelEditParentCrs", shown);
        Assert.DoesNotContain("PanelQuestion", shown);
        // Edit, delete and new transform on the header open nothing and log no exception.
        Assert.Empty(errors);
    }

    [Fact]
    public void PanelsAreDraggedByThePointerKeptInTheWindowAndWhereTheyWereLeft()
    {
        Start();
        Run("click ButtonCrs", "drag-at 200 1075 800 700");
        var panel = GameObject.Find("PanelCrs").transform;
        // localPosition is the panel's top-left corner, in a 1920 by 1080 window centred on the
        // origin.
        Assert.Equal(new Vector3(-360f, 165f, 0f), panel.localPosition);

        Restart();
        // Position and size are written to the settings file and read back at start.
        Assert.Equal(-360f, (float)Settings()["PanelPositions"]["PanelCrs"]["x"]);
        Assert.Equal(600f, (float)Settings()["PanelSizes"]["PanelCrs"]["y"]);
        Run("click ButtonCrs");
        panel = GameObject.Find("PanelCrs").transform;
        Assert.Equal(new Vector3(-360f, 165f, 0f), panel.localPosition);

        // The panel (400 by 600) stops at the window's edges.
        Run("drag-at 620 700 -500 2000");
        // Worked numbers: x is clamped between -960 and 960-400=560, and y between -540+600=60 and
        // 540, so this drag stops at the top-left corner.
        Assert.Equal(new Vector3(-960f, 540f, 0f), panel.localPosition);
        Run("drag-at 20 1075 3000 -100");
        Assert.Equal(new Vector3(560f, 60f, 0f), panel.localPosition);

        // A panel on an always-active holder goes where the pointer takes it too.
        Run("click PanelCrs/buttonClose", "click ButtonLoadLocal", "drag-at 200 700 1700 300", "click-at 1700 553", "frames 1");
        Assert.Contains("inactive: PanelLocalSurveys", Show("PanelLocalSurveys"));

        // A panel with no parent Canvas stays as it is.
        new GameObject("LoosePanel", typeof(RectTransform)).AddComponent<DragPanel>();
        Assert.DoesNotContain("Untrapped Error!", Run("frames 2", "show"));
    }
}
