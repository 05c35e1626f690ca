/*
 * Checks loading a survey from the Surveys folder, the camera's keys and pointer, the saved view,
 * the mode keys and popups, through console lines and the scene's objects. Most tests call Start,
 * which builds the scene and loads the survey; the tests about loading and the popup test start
 * with no model. Expected camera poses are read from the show output, which prints position,
 * rotation and projection. Settings and copied survey files are read back from the persistent data
 * folder after a load or a quit.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The start's jobs of loading a survey, looking at it, keeping the view, quitting and popups.
public class StartViewTests : StartTest
{
    /// <summary>
    /// Read again on each use, since each Start builds the scene anew.
    /// </summary>
    static Transform Cam => Camera.main.transform;

    [Fact]
    public void LoadingAStandaloneSurveyShowsProgressAndHeadingAndCopiesItsFiles()
    {
        string box = Path.Combine(Surveys, "windows", "box");
        // A second survey is made from the sample's json and survey file, renamed so that the list
        // offers two titles.
        File.WriteAllText(box + "2.json", File.ReadAllText(box + ".json").Replace("Sample box", "Second box").Replace("box.survey", "box2.survey"));
        File.Copy(box + ".survey", box + "2.survey");
        Start(false);
        Assert.Contains("ButtonLoadLocal", Show("PanelMain"));
        Assert.Contains("status: \"Ready...\"", Run("click ButtonLoadLocal", "show PanelLocalSurveys"));
        var surveys = GameObject.Find("previousBundles").GetComponent<Dropdown>().options;
        // The test does not rely on the list's order, so the titles are sorted before comparing
        // and the sample's index is looked up.
        Assert.Equal(new[] { "Sample box", "Second box" }, surveys.Select(o => o.text).OrderBy(t => t));
        int first = surveys.FindIndex(o => o.text == "Sample box");
        string shown = Run("choose previousBundles " + first, "click loadButton", "show PanelLocalSurveys");
        // Before any frame runs, the bar already shows 0.10 and the status names the survey; the
        // next frame finishes the load.
        Assert.Contains("progressBar fill 0.10", shown);
        Assert.Contains("status: \"Loading: Sample box\"", shown);

        shown = Run("frames 1", "show");
        Assert.Contains("HeadingText: \"Sample box\"", shown);
        Assert.Contains("version: \"" + Application.version + "\"", shown);
        Assert.Contains("ButtonCrs", shown);
        Assert.DoesNotContain("PanelLocalSurveys", shown);
        // The load copies the survey's annotations and planes into the persistent data folder and
        // sets the CRS to the model's own.
        Assert.True(File.Exists(Path.Combine(Data, "box.annotations")) && File.Exists(Path.Combine(Data, "box.planes")));
        Assert.Equal("Box model", ViewerModel.Instance.CurrentCrs.Title);

        // The survey loaded last is offered first.
        Assert.Contains("HeadingText: \"Second box\"", Run("click ButtonLoadLocal", "choose previousBundles " + (1 - first), "click loadButton", "frames 1", "show PanelTitle"));
        // Opening the list again preselects the survey loaded last, which the settings also store
        // by name.
        Assert.Contains("previousBundles: " + (1 - first) + "/2 \"Second box\"", Run("click ButtonLoadLocal", "show PanelLocalSurveys"));
        Assert.Equal("box2", (string)Settings()["LastAssetBundle"]);
    }

    [Fact]
    public void AMissingSurveyFileGivesItsErrorStatus()
    {
        Start(false);
        Run("click ButtonLoadLocal");
        File.Delete(Path.Combine(Surveys, "windows", "box.survey"));
        // The file is deleted after the list is read, so only the load itself finds it gone; the
        // button stays enabled and no model is set.
        string shown = Run("click loadButton", "frames 1", "show PanelLocalSurveys");
        Assert.Contains("status: \"Error, file deosn't exist: " + Path.Combine(AssetCache.StandaloneSurveyDirectory(), "box.survey\""), shown);
        Assert.DoesNotContain("loadButton\" (disabled)", shown);
        Assert.Null(ViewerModel.Instance.CurrentModel);
    }

    [Fact]
    public void KeysMoveAndTurnTheCameraAndChooseTheViews()
    {
        Start();
        // The default view looks along −x in orthographic projection, with size 1.
        Assert.Contains("position (10002, 1, 0) rotation (0, 270, 0) orthographic size 1", Show());
        Assert.Contains("perspective", Run("key O", "show"));
        Assert.Contains("\"Orthographic mode: Off\"", Info());

        // Looking along -x: screen right is +z.
        foreach (var (key, axis, sign) in new[] { ("W", 0, -1), ("S", 0, 1), ("A", 2, -1), ("D", 2, 1), ("Q", 1, -1), ("E", 1, 1),
            ("UpArrow", 1, 1), ("DownArrow", 1, -1), ("LeftArrow", 2, -1), ("RightArrow", 2, 1) })
        {
            // Each key must move the camera one way along one world axis, where 0 is x, 1 is
            // height and 2 is z.
            Vector3 before = Cam.position;
            Run("key " + key);
            Assert.True(Math.Sign((Cam.position - before)[axis]) == sign, key);
        }
        // Alt with a move key turns the camera: D takes the yaw from 270 to 271, Shift+A takes it
        // 10 back to 261, and W tips the pitch from 0 to 359.
        Run("key LeftAlt+D");
        Assert.Equal(271f, Cam.eulerAngles.y, 2);
        // Shift turns faster, by no more than 10 degrees a step.
        Run("key LeftAlt+LeftShift+A");
        Assert.Equal(261f, Cam.eulerAngles.y, 2);
        Run("key LeftAlt+W");
        Assert.Equal(359f, Cam.eulerAngles.x, 2);

        Assert.Contains("\"Viewport Size: ", Run("key O", "show PanelInfo"));
        foreach (var (key, view) in new[] { ("T", "(0, 10002, 0) rotation (90, 270, 0)"), ("LeftShift+T", "(0, -10000, 0) rotation (270, 270, 0)"),
            ("F", "(10002, 1, 0) rotation (0, 270, 0)"), ("LeftShift+F", "(-10002, 1, 0) rotation (0, 90, 0)"), ("L", "(0, 1, -10001.5) rotation (0, 0, 0)"),
            ("LeftShift+L", "(0, 1, 10001.5) rotation (0, 180, 0)"), ("R", "(0, 1, 10001.5) rotation (0, 180, 0)") })
        {
            // Each view key gives a fixed pose and keeps the orthographic projection; R gives the
            // same pose as Shift+L.
            Assert.Contains("position " + view + " orthographic", Run("key " + key, "show"));
        }
        Run("key T");
        // In the top view the size is 2, so the height is 4.00 m and the width is 4.00 × 16/9 ≈
        // 7.11 m on the 1920 × 1080 screen whose centre is 960, 540.
        Assert.Contains("\"Top View:  Viewport Size: 7.11m x 4.00m\"", Info());
    }

    [Fact]
    public void ThePointerTurnsPansAndZoomsTheCamera()
    {
        Start();
        // A right drag of 100 pixels orbits the camera by 13.5 degrees about (0, 1, 0): the yaw
        // goes from 270 to 283.5 and the distance stays 10002.
        Run("mouse 960 540", "frames 1", "drag-at 960 540 1060 540 right");
        Assert.Equal(283.5f, Cam.eulerAngles.y, 2);
        Assert.Equal(10002f, (Cam.position - new Vector3(0f, 1f, 0f)).magnitude, 1);

        // Panning moves the camera against the pointer (the frame of the release does not count).
        Run("key F", "mouse 960 540", "frames 1", "drag-at 960 540 1060 600 middle");
        Near(new Vector3(10002f, 0.9f, -0.1667f), Cam.position);
        // A left drag with Alt held pans as the middle button does and leaves the yaw alone.
        Run("key F", "mouse 960 540", "frames 1", "hold LeftAlt", "drag-at 960 540 1060 600", "release LeftAlt");
        Near(new Vector3(10002f, 0.9f, -0.1667f), Cam.position);
        Assert.Equal(270f, Cam.eulerAngles.y, 2);

        // Each scroll step scales the size: 1 × 0.9 = 0.9 when scrolling in, then 0.9 × 1.1 = 0.99
        // when scrolling out; a height of 1.80 m gives a width of 3.20 m.
        Run("key F", "mouse 960 540", "frames 1", "scroll 1");
        Assert.Equal(0.9f, Camera.main.orthographicSize, 3);
        Assert.Contains("\"Viewport Size: 3.20m x 1.80m\"", Info());
        Run("scroll -1");
        Assert.Equal(0.99f, Camera.main.orthographicSize, 3);
        // In perspective the wheel moves the camera itself toward the model.
        Run("key O", "scroll 1");
        Assert.True(Cam.position.x < 1.7f);
    }

    [Fact]
    public void AChapterTakesTheViewToItsOrthographicSize()
    {
        Start();
        // The view state is read from the scene, set to size 3 and passed back through a chapter;
        // the size is applied within one frame.
        var view = UnityEngine.Object.FindObjectOfType<ViewerView>().GetViewState();
        view.OrthographicCameraSize = 3f;
        UnityEngine.Object.FindObjectOfType<Assets.SurveyViewer.Controller.ViewerController>().SetViewState(new Chapter { ViewState = view });
        Run("frames 1");
        Assert.Equal(3f, Camera.main.orthographicSize, 3);
    }

    [Fact]
    public void ModeKeysToggleTheirModes()
    {
        Start();
        Run("key X");
        Assert.Null(GameObject.Find("AxisIndicator"));
        Run("key X");
        Assert.NotNull(GameObject.Find("AxisIndicator"));

        // Shift+X brings the yaw turned by Alt+D back to 270.
        Run("key LeftAlt+D", "key LeftShift+X");
        Assert.Equal(270f, Cam.eulerAngles.y, 2);

        // F12 hides the title, the axis indicator and the planes and turns the background white; a
        // second F12 brings them back.
        Assert.Contains("inactive: PanelTitle", Run("key F12", "show PanelTitle"));
        Assert.Equal(Color.white, Camera.main.backgroundColor);
        Assert.Null(GameObject.Find("AxisIndicator") ?? GameObject.Find("OnePointPlaneHorizontal(Clone)"));
        Assert.Contains("HeadingText", Run("key F12", "show PanelTitle"));
        Assert.NotNull(GameObject.Find("AxisIndicator"));
        Assert.NotNull(GameObject.Find("OnePointPlaneHorizontal(Clone)"));

        // After M twice and N the normal mix is 10%, shown both in the info panel and on the
        // display slider.
        Assert.Contains("\"Normal mix 10%\"", Run("key M", "key M", "key N", "show PanelInfo"));
        Assert.Contains("SliderNormalMix: 0.10", Show("PanelDisplay"));
        // Ctrl+Q sets the target frame rate to 15, and Ctrl+3 turns on the 3D controller's fly
        // mode.
        Run("hold LeftControl", "key Q", "release LeftControl");
        Assert.Contains("\"Frame Rate: 15 fps\"", Info());
        Assert.Equal(15, Application.targetFrameRate);
        Run("hold LeftControl", "key 3", "release LeftControl");
        Assert.Contains("\"3D Controller Fly Mode: On\"", Info());

        // Following the path the camera circles the model, looking at the centre of rotation.
        Run("key LeftShift+9");
        Vector3 at = Cam.position;
        Run("frames 30");
        Assert.NotEqual(at, Cam.position);
        // Vector3.up is (0, 1, 0), the centre of rotation here, so after 30 frames of moving the
        // camera must still face it.
        Near((Vector3.up - Cam.position).normalized, Cam.forward);
    }

    [Fact]
    public void TheViewIsSavedOnUnloadAndQuitAndRestoredOnLoad()
    {
        Start();
        // Changing the view and the normal mix before a reload shows the view being saved on
        // unload and restored on load.
        Run("key T", "key M");
        Load();
        // The view keeps the position and direction of the camera, not its roll.
        Assert.Contains("position (0, 10002, 0) rotation (90, 0, 0) orthographic size 2", Show());

        // The left view in perspective is saved on quit, and the quit unloads every asset bundle.
        Run("key L", "key O", "click ButtonQuit");
        Vector3 left = Cam.position;
        Assert.True(PlayerLoop.IsQuitting);
        Assert.Empty(AssetBundle.GetAllLoadedAssetBundles());
        Start();
        Assert.False(Camera.main.orthographic);
        Near(left, Cam.position);
        // Starting again restores the perspective projection, the position, the left view's yaw of
        // 0 and the normal mix.
        Assert.Equal(0f, Cam.eulerAngles.y, 2);
        Assert.Contains("SliderNormalMix: 0.10", Show("PanelDisplay"));
        // The settings keep the view and the CRS id under the survey file's name.
        Assert.NotNull(Settings()["ViewStates"]["box.survey"]);
        Assert.Equal(1, (int)Settings()["CrsIds"]["box.survey"]);
    }

    [Fact]
    public void PopupsShowMessagesAndUntrappedErrorsAndCloseOrCopy()
    {
        Start(false);
        // Before a model loads the display controls wait for one.
        Assert.Contains("not interactable: ToggleOrthographicCamera", Run("click ToggleOrthographicCamera"));
        Assert.Contains("not interactable: ButtonSetOrthoHeight", Run("click ButtonSetOrthoHeight"));
        // The popup is a clone made from code, and it shows after one frame.
        PopupMessageUI.ShowMessage("Notice", "Hello");
        string shown = Run("frames 1", "show PanelPopupMessage(Clone)");
        Assert.Contains("textTitle: \"Notice\"", shown);
        Assert.Contains("textMessage: \"Hello\"", shown);
        // Copying gives the title, a blank line and then the message.
        Assert.Equal("Notice\n\nHello\n", Run("click PanelPopupMessage(Clone)/buttonCopy", "clipboard"));
        Assert.Contains("not found: PanelPopupMessage(Clone)", Run("click PanelPopupMessage(Clone)/buttonClose", "frames 1", "show PanelPopupMessage(Clone)"));

        // Copying a measurement with no survey loaded fails in the handler.
        Run("send MeasureDistance CopyToClipboard", "frames 1");
        shown = Show("PanelPopupMessage(Clone)");
        // The handler's exception comes up as a popup titled as an untrapped error that names the
        // exception's type, and Escape closes it.
        Assert.Contains("textTitle: \"Untrapped Error!\"", shown);
        Assert.Contains("NullReferenceException", shown);
        Assert.Contains("not found: PanelPopupMessage(Clone)", Run("key Escape", "frames 1", "show PanelPopupMessage(Clone)"));
    }
}
