/*
 * The prefabs that the code loads with Resources.Load, in their plainest working form. They are
 * built under an inactive shelf object, so no life cycle runs on them, and then registered.
 */
using System.Collections.Generic;
using Assets.SurveyViewer.View;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ZenFulcrum.EmbeddedBrowser;

public static class Prefabs
{
    /// <summary>
    /// Set by Register before any builder runs; every prefab here hangs under it, directly or
    /// through its parents.
    /// </summary>
    static Transform shelf;

    public static void Register()
    {
        shelf = new GameObject("Prefabs").transform;
        // This is done before the first child is made, so not even the first prefab's components
        // wake.
        shelf.gameObject.SetActive(false);

        var popup = Ui<PopupMessageUI>("PanelPopupMessage", 120f);
        // The popup's panel field is its own object, and its icon is a made Image child.
        popup.panelPopup = popup.gameObject;
        popup.image = UiFactory.Control<Image>(popup.transform, "Icon").gameObject;
        ((RectTransform)popup.transform).pivot = Vector2.one;
        // NewButton rows step 34 down and columns 190 across: row 2 is y = -78, so Close sits at x
        // = 10 and Copy beside it at x = 200.
        Scene.NewButton(popup.transform, "buttonClose", popup.OnClose, 2);
        Scene.NewButton(popup.transform, "buttonCopy", popup.OnCopy, 2, 1);
        Add(popup);
        var browser = Ui<BrowserViewUI>("PanelBrowserView", 600f);
        // Each browser panel gets a Browser on a new child object rather than on the panel itself.
        browser.browser = Browser(browser);
        Add(browser);
        var upgrade = Ui<UpgradePanelUI>("PanelBrowserUpgradeView", 600f);
        upgrade.browser = Browser(upgrade);
        Add(upgrade);

        Add(Ui<CrsTransformStepTranslateUi>("PanelTransformListItemTranslate", 44f));
        Add(Ui<CrsTransformStepScaleUi>("PanelTransformListItemScale", 44f));
        // The three rotate items share one component type and differ only in Type, which is set on
        // the registered prefab because Add returns the component it was given.
        Add(Ui<CrsTransformStepRotateUi>("PanelTransformListItemRotateX", 44f)).Type = TransformStepType.RotateAboutX;
        Add(Ui<CrsTransformStepRotateUi>("PanelTransformListItemRotateY", 44f)).Type = TransformStepType.RotateAboutY;
        Add(Ui<CrsTransformStepRotateUi>("PanelTransformListItemRotateZ", 44f)).Type = TransformStepType.RotateAboutZ;
        Add(Ui<CrsTransformStepMatrixUi>("PanelTransformListItemMatrix", 146f));
        Add(Ui<CrsTransformStepEulerUi>("PanelTransformListItemEuler", 44f));

        var three = Plane<ThreePointPlaneController>("ThreePointPlane");
        // One point gizmo for each point that defines the plane, named GizmoPlanePoint0 to
        // GizmoPlanePoint2, each moving the plane through MovePoint.
        three.GizmoPlanePoints = new[] { Point(three, 0), Point(three, 1), Point(three, 2) };
        Add(three);
        var two = Plane<TwoPointPlaneVerticalController>("TwoPointPlaneVertical");
        two.GizmoPlanePoints = new[] { Point(two, 0), Point(two, 1) };
        Add(two);
        var one = Plane<OnePointPlaneHorizontalController>("OnePointPlaneHorizontal");
        one.GizmoPlanePoint = Point(one, 0);
        Add(one);
        var vertical = Plane<NormalPlaneVerticalController>("NormalPlaneVertical");
        // The normal planes get a single surface handle instead, which also reports to MovePoint;
        // it and the cube indicator start inactive.
        vertical.GizmoNormalPoint = NormalPoint(vertical.transform, "GizmoNormalPoint", false, vertical.MovePoint).gameObject;
        vertical.NormalIndicator = Shape(vertical.transform, "NormalIndicator", false);
        vertical.NormalIndicator.SetActive(false);
        Add(vertical);
        var horizontal = Plane<NormalPlaneHorizontalController>("NormalPlaneHorizontal");
        horizontal.GizmoNormalPoint = NormalPoint(horizontal.transform, "GizmoNormalPoint", false, horizontal.MovePoint).gameObject;
        horizontal.NormalIndicator = Shape(horizontal.transform, "NormalIndicator", false);
        horizontal.NormalIndicator.SetActive(false);
        Add(horizontal);
        Add(Plane<ManualPlaneController>("ManualPlane"));

        // This one starts active and gets no move listener.
        Add(NormalPoint(shelf, "SurfacePointGizmo", true, null));
        var indicator = Child(shelf, "SurfacePointIndicator", true).AddComponent<SurfacePointIndicator>();
        // A cube a tenth of a unit across, without a collider.
        Shape(indicator.transform, "Marker", false).transform.localScale = Vector3.one * 0.1f;
        Add(indicator);
        var pointer = Child(shelf, "SurfacePointer", true).AddComponent<SurfacePointer>();
        Shape(pointer.transform, "Marker", false).transform.localScale = Vector3.one * 0.1f;
        Add(pointer);
        // Add hands back the LineRenderer, so the registered prefab is stored disabled.
        Add(Child(shelf, "AnnotationLine", true).AddComponent<LineRenderer>()).enabled = false;
        Add(AnnotationMarker());
    }

    // An annotation's marker: its button on the point, the hover label above it and the notes
    // (title and browser) beside it; wholePanel spans the button and the notes.
    static AnnotationObject AnnotationMarker()
    {
        var go = new GameObject("Annotation", typeof(RectTransform));
        go.transform.SetParent(shelf, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(30f, 30f);
        var marker = go.AddComponent<AnnotationObject>();
        var whole = (RectTransform)new GameObject("wholePanel", typeof(RectTransform)).transform;
        whole.SetParent(go.transform, false);
        // Worked from the 30 by 30 root: the button spans x -15 to 15, the notes start at -15 + 20
        // = 5 and end at 405, and wholePanel starts at -15 - 15 = -30 and also ends at 405, so it
        // covers both.
        Size(whole, 0f, 0.5f, -15f, 0f, 435f, 300f);
        var button = UiFactory.Control<Button>(go.transform, "panelButton");
        Size(button.transform, 0.5f, 0.5f, 0f, 0f, 30f, 30f);
        button.onClick.AddListener(marker.OnClick);
        var hover = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
        // PointerEnter on the button reaches the marker through an EventTrigger, since the
        // Button's onClick only covers clicks.
        hover.callback.AddListener(data => marker.OnHoverEnter());
        button.gameObject.AddComponent<EventTrigger>().triggers.Add(hover);
        var hoverPanel = UiFactory.Control<Image>(go.transform, "panelHover");
        // Anchored to the root's bottom centre and raised 35, the label's bottom sits 5 above the
        // top of the 30-high button.
        Size(hoverPanel.transform, 0.5f, 0f, 0f, 35f, 200f, 30f);
        var notes = UiFactory.Control<Image>(go.transform, "panelNotes");
        Size(notes.transform, 0f, 0.5f, 20f, 0f, 400f, 300f);
        marker.panelButton = button.gameObject;
        marker.button = button.GetComponent<Image>();
        // The true flag lets this find the caption even on inactive children.
        marker.textButton = button.GetComponentInChildren<Text>(true);
        marker.panelHover = hoverPanel.gameObject;
        marker.textHover = UiFactory.Control<Text>(hoverPanel.transform, "textHover");
        marker.panelNotes = notes.gameObject;
        marker.textTitle = UiFactory.Control<Text>(notes.transform, "textTitle");
        // The title's top is 20 below the top of the 300-high notes; the browser below it rises
        // from 10 to 260.
        Size(marker.textTitle.transform, 0.5f, 1f, 0f, -20f, 380f, 30f);
        marker.browser = Browser(notes);
        Size(marker.browser.transform, 0.5f, 0f, 0f, 10f, 380f, 250f);
        marker.wholePanel = whole;
        // Both panels start hidden, leaving only the button visible.
        hoverPanel.gameObject.SetActive(false);
        notes.gameObject.SetActive(false);
        return marker;
    }

    /// <summary>
    /// Anchors and pivot share one point, so sizeDelta is the full size and (x, y) is the pivot's
    /// offset from that point.
    /// </summary>
    static void Size(Transform t, float anchorX, float anchorY, float x, float y, float width, float height)
    {
        var rt = (RectTransform)t;
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(anchorX, anchorY);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(width, height);
    }

    /// <summary>
    /// Registered under the object's name, which is the name Resources.Load is later called with;
    /// returning the argument lets callers keep setting fields on it.
    /// </summary>
    static T Add<T>(T prefab) where T : Component
    {
        Resources.Register(prefab.name, prefab.gameObject);
        return prefab;
    }

    /// <summary>
    /// Every UI prefab is 400 wide; only the height varies.
    /// </summary>
    static T Ui<T>(string name, float height) where T : Component
    {
        var panel = UiFactory.Panel<T>(shelf, name);
        ((RectTransform)panel.transform).sizeDelta = new Vector2(400f, height);
        return panel;
    }

    static Browser Browser(Component panel)
    {
        // Made with a RectTransform so it is laid out as UI inside its panel.
        var go = new GameObject("Browser", typeof(RectTransform));
        go.transform.SetParent(panel.transform, false);
        return go.AddComponent<Browser>();
    }

    static GameObject Child(Transform parent, string name, bool active)
    {
        // SetParent with false keeps the new object's local position, rotation and scale at their
        // defaults under the parent.
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.SetActive(active);
        return go;
    }

    // A unit cube, with a box collider if asked.
    internal static GameObject Shape(Transform parent, string name, bool collider)
    {
        // CreatePrimitive gives the cube a mesh, a renderer and a BoxCollider; DestroyImmediate
        // removes the collider at once, where Destroy would leave it until the frame ends.
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(parent, false);
        if (!collider)
            Object.DestroyImmediate(go.GetComponent<Collider>());
        return go;
    }

    // A gizmo's grip: lit while the pointer is on it.
    static Collider Handle(Transform parent, string name, Vector3 position, Vector3 size)
    {
        var grip = Shape(parent, name, true);
        grip.transform.localPosition = position;
        // The cube is unit-sized and centred, so an axis grip placed at 0.5 with length 1 runs
        // from 0 to 1 along its axis from the gizmo's origin.
        grip.transform.localScale = size;
        grip.AddComponent<GizmoHover>().hovercolor = Color.yellow;
        return grip.GetComponent<Collider>();
    }

    static T Plane<T>(string name) where T : BasePlaneController
    {
        var plane = Child(shelf, name, true).AddComponent<T>();
        // Each event gets a new instance here so listeners can be added to it.
        plane.OnPlaneCreated = new BasePlaneControllerEvent();
        plane.OnDelete = new BasePlaneControllerEvent();
        plane.OnSelectCursor = new CursorTypeEvent();
        plane.OnPlaneMoved = new UnityEvent();
        plane.PlaneMaterial = new Material(Shader.Find("Standard"));
        var axis = Child(plane.transform, "GizmoNormal", false).AddComponent<GizmoSingleAxis>();
        // The normal gizmo is inactive, with one grip along its local x from 0 to 1 that calls
        // MoveNormal.
        axis.axis = Handle(axis.transform, "Axis", new Vector3(0.5f, 0f, 0f), new Vector3(1f, 0.1f, 0.1f));
        axis.OnMove = new Vector3Event();
        axis.OnMove.AddListener(plane.MoveNormal);
        plane.GizmoNormal = axis.gameObject;
        return plane;
    }

    // A point's gizmo: three axes and three planes to drag it along.
    static GameObject Point(BasePlaneController plane, int index)
    {
        var gizmo = Child(plane.transform, "GizmoPlanePoint" + index, false).AddComponent<GizmoPlane>();
        gizmo.xAxis = Handle(gizmo.transform, "xAxis", new Vector3(0.5f, 0f, 0f), new Vector3(1f, 0.1f, 0.1f));
        gizmo.yAxis = Handle(gizmo.transform, "yAxis", new Vector3(0f, 0.5f, 0f), new Vector3(0.1f, 1f, 0.1f));
        gizmo.zAxis = Handle(gizmo.transform, "zAxis", new Vector3(0f, 0f, 0.5f), new Vector3(0.1f, 0.1f, 1f));
        // The plane grips are thin squares set off the axes: xyPlane spans 0.1 to 0.4 in x and in
        // y and is 0.02 thick.
        gizmo.xyPlane = Handle(gizmo.transform, "xyPlane", new Vector3(0.25f, 0.25f, 0f), new Vector3(0.3f, 0.3f, 0.02f));
        gizmo.xzPlane = Handle(gizmo.transform, "xzPlane", new Vector3(0.25f, 0f, 0.25f), new Vector3(0.3f, 0.02f, 0.3f));
        gizmo.yzPlane = Handle(gizmo.transform, "yzPlane", new Vector3(0f, 0.25f, 0.25f), new Vector3(0.02f, 0.3f, 0.3f));
        gizmo.OnMove = new TransformEvent();
        gizmo.OnMove.AddListener(plane.MovePoint);
        // OnDisableMouse gets an event but no listener here.
        gizmo.OnDisableMouse = new BoolEvent();
        return gizmo.gameObject;
    }

    // A handle standing out of the surface (its forward points into it), dragged over the model.
    static GizmoNormalPoint NormalPoint(Transform parent, string name, bool active, UnityAction<Transform> move)
    {
        var gizmo = Child(parent, name, active).AddComponent<GizmoNormalPoint>();
        // At z = -0.5 with length 1, the grip runs from -1 to 0, behind the gizmo's origin and
        // opposite its forward.
        gizmo.Colliders = new List<Collider> { Handle(gizmo.transform, "Cylinder", new Vector3(0f, 0f, -0.5f), new Vector3(0.1f, 0.1f, 1f)) };
        gizmo.OnMove = new TransformEvent();
        // SurfacePointGizmo passes null and gets no listener here.
        if (move != null)
            gizmo.OnMove.AddListener(move);
        gizmo.OnDisableMouse = new BoolEvent();
        return gizmo;
    }
}
