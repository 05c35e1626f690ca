/*
 * Checks what the pointer does on the loaded sample box, all through console lines: plain, Ctrl
 * and P clicks, saving points, measuring, and placing and editing planes. The Copy helper and the
 * base class's Clicks hold keys around each click and let 20 frames pass after it, and Copy then
 * returns what the clipboard holds. Planes are read back from box.planes in the persistent data
 * folder, which the tests fill by quitting with ButtonQuit or by a CRS change. Every test begins
 * with Start, so each one runs from a newly built scene with the survey loaded.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The start's jobs with the pointer on the model: clicks, saved points, measuring and planes. The
// sample box is seen from its front (the default view): the screen's centre is the model point
// (2, 0, 1), 540 pixels a metre; the sample plane clips the box above z = 1.
public class StartToolTests : StartTest
{
    /// <summary>
    /// Holds each space-separated key, left clicks at the "x y" given, waits 20 frames, releases
    /// the keys in the same order and returns the clipboard's text, so one call both clicks and
    /// reads what the click copied.
    /// </summary>
    static string Copy(string keys, string at) =>
        Run(keys.Split(' ').Select(k => "hold " + k).Concat(new[] { "click-at " + at, "frames 20" }).Concat(keys.Split(' ').Select(k => "release " + k)).Concat(new[] { "clipboard" }).ToArray());

    [Fact]
    public void ClicksSetTheCentreOfRotationFocusAndCopyThePoint()
    {
        Start();
        // The click is 40 pixels right of the screen centre and 60 below it: 40/540 ≈ 0.074 along
        // world +z, and 1 − 60/540 ≈ 0.889 in world height, where the rotation marker must land.
        Run("click-at 1000 480", "frames 20");
        Near(new Vector3(2f, 0.889f, 0.075f), UnityEngine.Object.FindObjectOfType<ViewerView>().rotationOriginMarker.transform.position, 0.002f);

        // The copy gives model coordinates, with world z as the second value and world height as
        // the third, tab separated and followed by the unit; choices 1 and 2 of DropdownClipFormat
        // give commas and JSON with the CRS title instead.
        Assert.Equal("1.999\t0.075\t0.889\tm\n", Copy("C", "1000 480"));
        Assert.Contains("\"Point copied to clipboard\"", Info());
        Run("choose DropdownClipFormat 1");
        Assert.Equal("1.999,0.075,0.889,m\n", Copy("C", "1000 480"));
        Run("choose DropdownClipFormat 2");
        var json = Newtonsoft.Json.Linq.JObject.Parse(Copy("C", "1000 480"));
        Assert.Equal("Box model", (string)json["CRS"]);
        Assert.Equal("m", (string)json["Unit"]);
        Assert.Equal(0.889f, (float)json["Point"][2], 3);

        // In perspective a double click brings the camera to 10 m from the point, looking at it.
        Run("key O");
        // The ray finds the model point under 1100, 400 before the double click moves the camera,
        // so the camera's distance and direction can be checked against that point afterwards.
        Physics.Raycast(Camera.main.ScreenPointToRay(new Vector3(1100f, 400f)), out RaycastHit hit, 100f, LayerMask.GetMask("Models"));
        Run("double-click-at 1100 400", "frames 30");
        Assert.Equal(10f, Vector3.Distance(hit.point, Camera.main.transform.position), 3);
        Near((hit.point - Camera.main.transform.position).normalized, Camera.main.transform.forward);
    }

    // The turned CRS puts the model 10,000 units from the origin.
    [Fact]
    public void ClicksFindThePointOnATurnedModel()
    {
        Start();
        // Choice 2 of dropdownCRS is the turned CRS, so the centre click reads 6, 0.002, −12
        // rather than about (2, 0, 1).
        Run("click ButtonCrs", "choose dropdownCRS 2", "click PanelCrs/buttonClose");
        Assert.Equal("6.000\t0.002\t-12.000\tm\n", Copy("C", "960 540"));
    }

    [Fact]
    public void CtrlCClickAsksForTheFileAndNotesAndAppendsThePoint()
    {
        Start();
        string file = Path.Combine(Data, "points.txt");
        File.Delete(file);
        // Ctrl+C with a click opens PanelSavePoint with the point as comma text and a points.txt
        // on the desktop as the proposed file, and nothing is saved yet.
        Copy("LeftControl C", "1000 480");
        string shown = Show("PanelSavePoint");
        Assert.Contains("PointText: \"1.999,0.075,0.889,m\"", shown);
        Assert.Contains("FileName: \"" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "points.txt"), shown);
        // The missing folder is not created, so the save fails and its message comes up in a
        // popup.
        Run("type FileName " + Path.Combine(Data, "missing", "points.txt"), "key Return", "frames 1");
        Assert.Contains("textMessage: \"Failed to save point: ", Show("PanelPopupMessage(Clone)"));

        Copy("LeftControl C", "1000 480");
        Run("type FileName " + file, "type Notes first corner");
        // buttonCopy copies the point in the tab format with the notes added as a last field.
        Assert.Equal("1.999\t0.075\t0.889\tm\tfirst corner\n", Run("click buttonCopy", "clipboard"));
        Run("click PanelSavePoint/buttonOK");
        Assert.Contains("\"Saved point\"", Info());
        Assert.Contains("inactive: PanelSavePoint", Show("PanelSavePoint"));
        // A third point is cancelled: the panel now proposes the file saved to last, and the file
        // keeps only the first point's line.
        Copy("LeftControl C", "1100 480");
        Assert.Contains("FileName: \"" + file + "\"", Show("PanelSavePoint"));
        Run("click PanelSavePoint/buttonCancel");
        Assert.Contains("inactive: PanelSavePoint", Show("PanelSavePoint"));
        Assert.Equal("1.999\t0.075\t0.889\tm\tfirst corner\n", File.ReadAllText(file));
        File.Delete(file);
    }

    [Fact]
    public void PAndTwoClicksMeasureTheDistanceInTheDisplayUnits()
    {
        Start();
        // The panel is shown first so that the two P clicks are taken as the measure's points.
        Run("send MeasureDistance ShowPanel");
        Clicks("P", 960, 540, 1200, 700);
        string shown = Show("PanelMeasure");
        // Traced: the second click is 240 pixels right of the first and 160 above it, so 240/540 ≈
        // 0.444 and 160/540 ≈ 0.296, and √(0.444² + 0.296²) ≈ 0.534.
        Assert.Contains("TextFirstPoint: \"1.999 , 0.001 , 1.000\"", shown);
        Assert.Contains("TextDifference: \"0.000 , 0.444 , 0.296\"", shown);
        Assert.Contains("TextDistance: \"0.534\"", shown);
        Assert.Equal("1.999\t0.001\t1.000\t0.000\t0.444\t0.296\t0.534\n", Run("hold LeftControl", "key C", "release LeftControl", "clipboard"));
        Assert.Contains("\"Measurements copied to clipboard\"", Info());
        // In Site grid (the model moved by (10, 0, 5)) the copy holds the panel's difference.
        Run("click ButtonCrs", "choose dropdownCRS 1", "click PanelCrs/buttonClose");
        // Site grid adds 10 to the first value and 5 to the third value of the first point only;
        // the difference and the distance are unchanged.
        Assert.Equal("11.999\t0.001\t6.000\t0.000\t0.444\t0.296\t0.534\n", Run("hold LeftControl", "key C", "release LeftControl", "clipboard"));
        Assert.Equal("11.999,0.001,6.000,0.000,0.444,0.296,0.534\n", Run("choose DropdownClipFormat 1", "hold LeftControl", "key C", "release LeftControl", "clipboard"));
        // With a decimal comma in the culture the decimals still have a point.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        Assert.Equal("11.999,0.001,6.000,0.000,0.444,0.296,0.534\n", Run("hold LeftControl", "key C", "release LeftControl", "clipboard"));
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        // Choice 4 of the units shows feet and inches: 0.534 m ≈ 21.0 inches, written 1'9.0", and
        // the settings panel shows the same choice.
        Assert.Contains("TextDistance: \"1'9.0\"\"", Run("choose PanelMeasure/dropdownUnits 4", "show PanelMeasure"));
        Assert.Contains("dropdownUnits: 4/5", Show("PanelSettings"));

        // A point off the model is asked for again.
        Clicks("P", 10, 10);
        // A click at 10, 10 meets no model, so no point is taken and the panel stays open until
        // Escape.
        Assert.Contains("\"Point not found on model, try again\"", Info());
        Assert.Contains("inactive: PanelMeasure", Run("key Escape", "show PanelMeasure"));
    }

    [Fact]
    public void EachKindOfPlaneIsPlacedWithPAndClicksAndSavedOnQuit()
    {
        Start();
        // Each kind takes as many clicks as it has points: three, two, and then one for each of
        // the rest.
        foreach (var (kind, points) in new[] { ("ThreePointPlane", new[] { 1000, 500, 900, 460, 960, 350 }), ("TwoPointPlaneVertical", new[] { 900, 500, 1000, 420 }),
            ("OnePointPlaneHorizontal", new[] { 960, 450 }), ("NormalPlaneVertical", new[] { 960, 450 }), ("NormalPlaneHorizontal", new[] { 960, 450 }) })
        {
            Assert.Contains("\"Press P and left-click to place point", Run("send Viewer Start" + kind, "show PanelInfo"));
            Clicks("P", points);
        }
        // The copy matches the horizontal planes placed by the click at 450, which is 90 pixels
        // below the centre: 1 − 90/540 ≈ 0.8333, with the normal (0, 0, 1).
        Assert.Equal("0.8333333\t0\t0\t1\n", Run("hold LeftControl", "key C", "release LeftControl", "clipboard"));
        Assert.Contains("\"Plane Copied to Clipboard\"", Info());
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        Assert.Equal("0.8333333,0,0,1\n", Run("choose DropdownClipFormat 1", "hold LeftControl", "key C", "release LeftControl", "clipboard"));
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // In inches the distance is in inches and the normal stays a unit vector.
        Assert.Equal("32.8084\t0\t0\t1\n", Run("choose DropdownClipFormat 0", "choose PanelSettings/dropdownUnits 3", "hold LeftControl", "key C", "release LeftControl", "clipboard"));

        // Model x = 2 is the front face; the horizontal planes lie at the height clicked.
        Run("click ButtonQuit");
        // The file lists the sample plane first and then one plane per kind in the order placed;
        // the horizontal planes' distances are stored negative, as the sample plane's −1 is.
        Assert.Equal(new[] { "2 0 0 1 -1.00", "1 -1 0 0 2.00", "3 -1 0 0 2.00", "2 0 0 1 -0.83", "4 0 1 0 0.00", "5 0 0 1 -0.83" },
            Planes().Select(p => $"{p["planeType"]} {p["normal"]["x"]:0} {p["normal"]["y"]:0} {p["normal"]["z"]:0} {p["distance"]:0.00}"));
    }

    [Fact]
    public void ANormalPlaneClickedWhereNoPlaneCanBeMadeIsPlacedByTheNextClick()
    {
        Start();
        // Afterwards the file holds the sample plane and one plane of each kind, so each kind adds
        // exactly one plane over its two clicks.
        foreach (var kind in new[] { "NormalPlaneVertical", "NormalPlaneHorizontal" })
        {
            // From the top the click meets the box's top, whose normal points straight up.
            Run("key T", "send Viewer Start" + kind);
            Clicks("P", 960, 540);
            Run("key F");
            Clicks("P", 960, 450);
        }
        Run("click ButtonQuit");
        Assert.Equal(new[] { 2, 4, 5 }, Planes().Select(p => (int)p["planeType"]));
    }

    [Fact]
    public void ThePlaneMenuClipsFlipsDuplicatesAndDeletesAndDeleteRemovesTheSelectedPlane()
    {
        Start();
        // From the top view the centre pixel meets the sample plane; moving the mouse and running
        // one frame let the pointer register before the right click opens the plane's menu.
        Run("key T", "mouse 960 540", "frames 1", "click-at 960 540 right");
        Assert.Contains("DeletePlane", Show("PanelPlaneContext"));
        Assert.Contains("inactive: PanelPlaneContext", Run("key Escape", "show PanelPlaneContext"));
        Run("click-at 960 540 right", "click DuplicatePlane", "click-at 960 540 right", "click FlipClippingPlane");

        // Flipped, the box's top hides the plane from above; from below it is seen.
        Run("key LeftShift+T", "mouse 960 540", "frames 1", "click-at 960 540 right", "click ToggleClippingPlane");
        Run("click ButtonQuit");
        // The duplicate makes two planes; in the file neither clips, and one of them is flipped.
        Assert.Equal(new[] { "False True", "False False" }, Planes().Select(p => p["isClipping"] + " " + p["isClippingFlipped"]));

        // Two ways of deleting the only plane, each from a fresh start: the menu's DeletePlane, or
        // a left click that selects the plane and then the Delete key. Either way the file is
        // empty after quitting.
        foreach (var delete in new[] { "click-at 960 540 right|click DeletePlane", "click-at 960 540|frames 20|key Delete" })
        {
            Start();
            Run("key T", "mouse 960 540", "frames 1");
            Run(delete.Split('|'));
            Run("click ButtonQuit");
            Assert.Empty(Planes());
        }
    }

    [Fact]
    public void PlanesStayWithTheModelThroughACrsChangeAndAReload()
    {
        Start();
        Run("key T", "mouse 960 540", "frames 1", "click-at 960 540 right", "click DuplicatePlane");
        // The CRS change alone writes the planes file, which holds both planes before any quit.
        Run("click ButtonCrs", "choose dropdownCRS 1", "frames 1");
        Assert.Equal(2, Planes().Count);
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<OnePointPlaneHorizontalController>().Length);
        // Loading the same survey again still leaves two controllers, so the planes are not
        // doubled.
        Load();
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<OnePointPlaneHorizontalController>().Length);

        // Without its own planes file beside the survey (copied in at each load) the model's planes come back.
        File.Delete(Path.Combine(Surveys, "box.planes"));
        // Restart quits, which writes the planes, then starts with a load that has no survey
        // planes file to copy.
        Restart();
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<OnePointPlaneHorizontalController>().Length);
        Run("click ButtonQuit");
        // Both planes keep the sample plane's distance of −1, since the duplicate was made where
        // the sample plane is.
        Assert.All(Planes(), p => Assert.Equal(-1f, (float)p["distance"], 4));
    }

    [Fact]
    public void TheNormalGizmoMovesTheSelectedPlaneAndLightsUnderThePointer()
    {
        Start();
        // Looking down on the plane from above the front.
        Run("key O", "key LeftAlt+LeftShift+S", "key LeftAlt+LeftShift+S", "key LeftAlt+LeftShift+S", "mouse 960 540", "frames 1", "click-at 960 540", "frames 20");
        // The normal gizmo appears on the selected plane; the colour of its Axis renderer shows
        // whether the pointer is over the grip.
        var grip = GameObject.Find("GizmoNormal/Axis").GetComponent<Renderer>();
        Vector3 at = Camera.main.WorldToScreenPoint(grip.transform.position);
        Run("mouse 700 800", "frames 1");
        Assert.Equal(Color.white, grip.material.color);
        Run($"mouse {at.x} {at.y}", "frames 1");
        Assert.Equal(Color.yellow, grip.material.color);

        // Dragging the grip 100 pixels down moves the plane along its normal, and quitting writes
        // the new distance.
        Run($"drag-at {at.x} {at.y} {at.x} {at.y - 100}", "click ButtonQuit");
        Assert.Equal(-0.847f, (float)Planes()[0]["distance"], 3);
    }
}
