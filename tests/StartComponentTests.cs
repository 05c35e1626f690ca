/*
 * Puts small viewer components to work in the start's scene: each test builds it with Start,
 * drives keys, mouse and messages through Run, and checks transforms or colours. Components that
 * no scene holds are added to new GameObjects. Positions are compared with Near, which passes
 * within a distance tolerance.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The small components, where the start's scene and prefabs use them and, for those no scene holds,
// on an object of their own in the start's scene.
public class StartComponentTests : StartTest
{
    /// <summary>
    /// Camera.main is the active camera tagged MainCamera, so this is null until Start has built
    /// the scene.
    /// </summary>
    static Transform Cam => Camera.main.transform;

    [Fact]
    public void TheAxisIndicatorStaysAMetreInFrontOfTheCamera()
    {
        Start();
        var axes = GameObject.Find("AxisIndicator").transform;
        Near(Cam.position + Cam.forward, axes.position);
        Run("key T");
        // After key T the indicator is checked at a fixed point, so the view that T gives is
        // pinned as well.
        Near(new Vector3(0f, 10001f, 0f), axes.position);
    }

    [Fact]
    public void TabMovesTheTypingToTheNextField()
    {
        Start();
        Run("click ButtonCrs", "click buttonEdit", "click PanelEditCrs/inputCrsTitle", "key Tab", "key Q");
        // Tab moves from the title to the notes, so Q lands at the end of the notes and the title
        // stays as it was.
        Assert.Contains("inputCrsNotes: \"As surveyedq\"", Show("PanelEditCrs"));
        Assert.Contains("inputCrsTitle: \"Box model\"", Show("PanelEditCrs"));
    }

    [Fact]
    public void TheSurfacePointerFollowsThePointerOverTheModel()
    {
        Start();
        var pointer = Object.Instantiate(Resources.Load<GameObject>("SurfacePointer")).transform;
        Run("mouse 1000 480", "frames 1");
        Near(new Vector3(2f, 0.889f, 0.075f), pointer.position, 0.002f);
        Near(Vector3.left, pointer.forward);
        // A point off the model leaves the pointer where it last hit the surface.
        Run("mouse 10 10", "frames 1");
        Near(new Vector3(2f, 0.889f, 0.075f), pointer.position, 0.002f);
    }

    [Fact]
    public void FaceCameraTurnsItsObjectToTheCamera()
    {
        Start();
        var label = new GameObject("Label").AddComponent<FaceCamera>().transform;
        label.position = new Vector3(2f, 2f, 1f);
        Run("key T");
        // The look rotation toward the camera, followed by the fixed 90-degree turn on each axis
        // that FaceCamera is expected to add.
        Quaternion facing = Quaternion.LookRotation(Cam.position - label.position) * Quaternion.Euler(90f, 90f, 90f);
        Assert.True(Quaternion.Angle(facing, label.rotation) < 0.01f);
    }

    [Fact]
    public void DragMouseOrbitCirclesItsTargetWithThePointer()
    {
        Start(false);
        Run("mouse 960 540", "frames 1");
        var orbit = new GameObject("Orbit").AddComponent<DragMouseOrbit>();
        orbit.target = new GameObject("Target").transform;
        orbit.target.position = new Vector3(0f, 1f, 0f);
        orbit.transform.position = new Vector3(0f, 1f, -10f);
        Run("frames 1", "mouse 1060 540");
        // Worked numbers: 100 pixels to the right (960 to 1060) turns 10 degrees about y, and 50
        // pixels (540 to 590) turns 5 degrees about x, so 0.1 degree a pixel, while the distance
        // of 10 to the target is kept.
        Assert.Equal(10f, orbit.transform.eulerAngles.y, 2);
        Assert.Equal(10f, Vector3.Distance(orbit.target.position, orbit.transform.position), 3);
        Run("mouse 1060 590");
        Assert.Equal(5f, orbit.transform.eulerAngles.x, 2);
    }

    [Fact]
    public void UrlHighlightColoursItsTextWhileThePointerIsOnIt()
    {
        Start(false);
        var url = new GameObject("Url").AddComponent<UrlHighlight>();
        url.annotationText = url.gameObject.AddComponent<Text>();
        url.highlightColor = Color.blue;
        url.normalColor = Color.black;
        // "send" calls the named message on the object, as Unity does when the mouse enters or
        // leaves.
        Run("send Url OnMouseEnter");
        Assert.Equal(Color.blue, url.annotationText.color);
        Run("send Url OnMouseExit");
        Assert.Equal(Color.black, url.annotationText.color);
    }
}
