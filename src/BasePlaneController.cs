/*
 * Lets the user define a plane, draw it cut to the current model's bounding box, select it, move
 * it with a normal gizmo, delete it and copy it to the clipboard. BasePlane holds the plane in the
 * native CRS as a normal, a distance and its defining points, and is the part that gets
 * serialized. BasePlaneController polls the mouse and keys each frame while Enabled, and routes
 * clicks to virtual handlers that subclasses override. CreatePlane(Plane) stores, meshes and
 * places the gizmo before raising OnPlaneCreated, and MoveNormal and MovePoint rebuild the plane
 * from planePoints and raise OnPlaneMoved.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using PubSub;
using log4net;
using Assets.SurveyViewer.Model;

[Serializable]
public class BasePlane
{
    public PlaneController.PlaneType planeType;
    /// <summary>
    /// Computed from normal and distance on each read, and assigning it stores only those two
    /// fields. JsonIgnore keeps it out of the JSON, where normal and distance already carry it.
    /// </summary>
    [JsonIgnore]
    public Plane plane
    {
        get { return new Plane(normal, distance); }
        set {
            normal = value.normal;
            distance = value.distance;
        }
    }

    public Vector3 normal;
    public float distance;
    public bool isClipping;
    public bool isClippingFlipped; // render outside clipping outside
    /// <summary>
    /// Native CRS points that define the plane. MoveNormal and MovePoint rebuild the plane from
    /// indices 2, 1 and 0, so they need at least three.
    /// </summary>
    public List<Vector3> planePoints;

    /// <summary>
    /// Scene object drawn for this plane. It is left out of serialization and not copied by the
    /// copy constructor.
    /// </summary>
    [NonSerialized]
    public GameObject gameObject; // can't serialize this as its Unity Object specific

    public BasePlane()
    {
        planeType = PlaneController.PlaneType.BasePlane;
        plane = new Plane();
        planePoints = new List<Vector3>();
    }

    /// <summary>
    /// Deep-copies planePoints into new Vector3 values and takes the source plane's normal and
    /// distance. planeType is set to BasePlane whatever the source's type.
    /// </summary>
    public BasePlane(BasePlane planeToCopy)
    {
        planeType = PlaneController.PlaneType.BasePlane;
        plane = new Plane();
        planePoints = new List<Vector3>();

        foreach (var point in planeToCopy.planePoints)
        {
            planePoints.Add(new Vector3(point.x, point.y, point.z));
        }

        plane = planeToCopy.plane;
    }

    /// <summary>
    /// Virtual so a subclass can return a copy of its own type.
    /// </summary>
    public virtual BasePlane Clone()
    {
        return new BasePlane(this);
    }
}


public class BasePlaneController : MonoBehaviour
{
    private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    public BasePlaneControllerEvent OnPlaneCreated;
    public BasePlaneControllerEvent OnDelete;
    public CursorTypeEvent OnSelectCursor; // set mouse cursor to specified cursor type on selection
    public UnityEvent OnPlaneMoved;

    public Material PlaneMaterial;
    public GameObject GizmoNormal;
    public BasePlane ViewerPlane { get; set; }
    public ViewerController ViewerControllerObj { get; set; }
    public PlaneController planeController { get; set; }
    public bool Selected { get; set; }
    public bool Enabled { get; set; }
    public bool PlaneCreated { get; set; }
    protected List<Vector3> Vertices { get; set; }

    /// <summary>
    /// Screen position at the last mouse press. It is compared on release to tell a click from a
    /// drag.
    /// </summary>
    Vector3 mousePositionDown;

    readonly Color[] vertexColours = new Color[]{   Color.red,
                                                    Color.green,
                                                    Color.blue,
                                                    Color.cyan,
                                                    Color.white,
                                                    Color.black,
                                                    Color.yellow,
                                                    Color.magenta,
                                                    Color.clear,
                                                    Color.grey };

    public BasePlaneController()
    {
        PlaneCreated = false;
    }

    /// <summary>
    /// Finishes creation with the mesh vertices. The cursor is reset and PlaneCreated is set before
    /// OnPlaneCreated is raised, so listeners already see the plane as created.
    /// </summary>
    protected void CreatePlane(List<Vector3> vertices)
    {
        Vertices = vertices;

        OnSelectCursor.Invoke(ViewerView.CursorType.normal);
        PlaneCreated = true;
        OnPlaneCreated.Invoke(this); // save the plane as is in native crs
    }

    /// <summary>
    /// Only flips the flag and shows or hides the normal gizmo, so GizmoNormal must be assigned.
    /// </summary>
    public virtual void SelectPlane(bool isSelected)
    {
        Selected = isSelected;
        GizmoNormal.SetActive(isSelected);
    }

    /// <summary>
    /// Holding P before the plane exists adds a point at the click. Once the plane is created and
    /// enabled, a click on this controller's own plane object moves the gizmo to the hit point and
    /// selects it. A click anywhere else, including on another plane or on model in front of it,
    /// deselects it.
    /// </summary>
    protected virtual void MouseLeftClick(Vector3 mousePosition)
    {
        if (IsAddPointKeyDown() && !PlaneCreated)
        {
            AddPlanePoint(mousePosition);
        }
        else
        {
            // pick a polygon to drag..
            if (Enabled && PlaneCreated)
            {
                Vector3 hitPoint;
                if (GetPlaneUnderMouse(mousePosition, out hitPoint, planeController) == gameObject)
                {
                    if (GizmoNormal != null)
                    {
                        var gizmoController = GizmoNormal.GetComponent<GizmoSingleAxis>();
                        gizmoController.Move(hitPoint);
                    }
                    SelectPlane(true);
                }
                else
                {
                    SelectPlane(false);
                }

            }
        }
    }

    /// <summary>
    /// Hook for subclasses that build a plane from clicked points; the base adds nothing.
    /// </summary>
    protected virtual void AddPlanePoint(Vector3 mousePosition)
    {
        // do nothing
    }

    /// <summary>
    /// Casts one ray, first against the Models layer and then against Planes. A model hit counts
    /// only if planeController reports the point visible, so hidden geometry does not block. The
    /// plane wins only when strictly nearer: a model at 10 and a plane at 12 give null. With no
    /// visible model hit the distance stays float.MaxValue, so any plane hit wins. hitPoint stays
    /// zero whenever null is returned.
    /// </summary>
    public static GameObject GetPlaneUnderMouse(Vector3 mousePosition, out Vector3 hitPoint, PlaneController planeController)
    {
        GameObject hitGameObject = null;
        RaycastHit hit;
        var ray = Camera.main.ScreenPointToRay(mousePosition);
        hitPoint = new Vector3();

        int layerMask = LayerMask.GetMask("Models");
        var distance = float.MaxValue;
        if (Physics.Raycast(ray, out hit, float.MaxValue, layerMask))
        {
            if (planeController.IsPointVisible(hit.point))
            {
                distance = hit.distance;
            }
        }

        layerMask = LayerMask.GetMask("Planes");
        if (Physics.Raycast(ray, out hit, float.MaxValue, layerMask))
        {
            if (distance > hit.distance)
            {
                hitGameObject = hit.collider.gameObject;
                hitPoint = hit.point;
            }
            else
            {
                hitGameObject = null; // model was in the way of the plane
            }
        }
        else
        {
            hitGameObject = null;
        }

        return hitGameObject;
    }

    protected virtual void MouseRightClick(Vector3 mousePosition)
    {
        // do nothing
    }

    /// <summary>
    /// The same P key that HandleKeyPresses watches to show the plane cursor.
    /// </summary>
    public static bool IsAddPointKeyDown()
    {
        return Input.GetKey(KeyCode.P);
    }

    protected virtual void Start()
    {
        // do nothing
    }

    /// <summary>
    /// Mouse input is handled before keys each frame.
    /// </summary>
    protected virtual void Update()
    {
        HandleMouseClicks();
        HandleKeyPresses();
    }

    /// <summary>
    /// Runs only while Enabled. Until the plane exists, the cursor follows the P key. When the
    /// plane is selected, releasing Delete or Backspace raises OnDelete, and Ctrl or Command with C
    /// copies. These keys are read with GetKey, so the copy repeats on every frame the keys stay
    /// down.
    /// </summary>
    private void HandleKeyPresses()
    {
        if (Enabled)
        {
            if (!PlaneCreated)
            {
                if (Input.GetKey(KeyCode.P))
                {
                    OnSelectCursor.Invoke(ViewerView.CursorType.plane);
                }
                else
                {
                    OnSelectCursor.Invoke(ViewerView.CursorType.normal);
                }
            }

            if (Selected)
            {
                // dispose plane
                if (Input.GetKeyUp(KeyCode.Delete) || Input.GetKeyUp(KeyCode.Backspace))
                {
                    OnDelete.Invoke(this);
                }

                // copy plane to clipboard
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand))
                {
                    if (Input.GetKey(KeyCode.C))
                    {
                        CopyPlaneToClipboard();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Both buttons record the press position, and a release counts as a click only when the
    /// position is unchanged, so a drag never clicks. If both buttons are released in one frame,
    /// only the left click is handled.
    /// </summary>
    private void HandleMouseClicks()
    {
        if (Enabled)
        {
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
            {
                mousePositionDown = Input.mousePosition;
            }

            if (Input.GetMouseButtonUp(0))
            {
                if (mousePositionDown == Input.mousePosition)
                {
                    MouseLeftClick(Input.mousePosition);
                }
            }
            else if (Input.GetMouseButtonUp(1))
            {
                if (mousePositionDown == Input.mousePosition)
                {
                    MouseRightClick(Input.mousePosition);
                }
            }
        }
    }


    /// <summary>
    /// Averages only the first (n + 2) / 2 vertices, with integer division: 8 vertices give 5 and 7
    /// give 4. An empty list gives the origin.
    /// </summary>
    protected Vector3 GetCentreOfFoldedPolygon(List<Vector3> foldedPolyVertices)
    {
        if (foldedPolyVertices.Count > 0)
        {
            var count = (foldedPolyVertices.Count + 2) / 2; // ugh messy
            return PlaneHelper.GetCentreOfPlanarPloygon(foldedPolyVertices.GetRange(0, count));
        }
        else
        {
            return new Vector3(0, 0, 0);
        }
    }

    /// <summary>
    /// Exports ViewerPlane in the current CRS. The distance is negated and converted from the CRS
    /// unit to the display units, and the normal is written as it is.
    /// </summary>
    void CopyPlaneToClipboard()
    {
        var copyPlane = CrsConverter.NativePlaneToCurrentCrs(ViewerPlane.plane);

        var distance = -CrsConverter.ConvertUnit(ViewerModel.Instance.CurrentCrs.Unit, Persistence.Instance.Settings.DisplayUnits, copyPlane.distance);
        var normal = copyPlane.normal;

        switch (Persistence.Instance.Settings.ClipboardFormat)
        {
            // The tab form uses the current culture, so its decimal separator may be a comma. The
            // comma form uses the invariant culture, so its fields stay separable.
            case ViewerSettings.ClipboardFormatEnum.TabSeparated:
                GUIUtility.systemCopyBuffer = distance.ToString() + "\t" + normal.x.ToString() + "\t" + normal.y.ToString() + "\t" + normal.z.ToString();
                break;
            case ViewerSettings.ClipboardFormatEnum.CommaSeparated:
                GUIUtility.systemCopyBuffer = distance.ToString(CultureInfo.InvariantCulture) + "," + normal.x.ToString(CultureInfo.InvariantCulture) + "," + normal.y.ToString(CultureInfo.InvariantCulture) + "," + normal.z.ToString(CultureInfo.InvariantCulture);
                break;
            // JSON carries the CRS title and a unit name; footInches display units are labelled as
            // foot.
            case ViewerSettings.ClipboardFormatEnum.JSON:
                var cp = new ClipboardFormatPlane()
                {
                    CRS = ViewerModel.Instance.CurrentCrs.Title,
                    Unit = CrsConverter.LengthUnitToString(Persistence.Instance.Settings.DisplayUnits == LengthUnit.footInches ? LengthUnit.foot : Persistence.Instance.Settings.DisplayUnits),
                    Plane = new JsonPlane()
                    {
                        Distance = distance,
                        Normal = new float[] { normal.x, normal.y, normal.z }
                    }
                };

                GUIUtility.systemCopyBuffer = JObject.FromObject(cp).ToString();
                break;
            // Any other format leaves the clipboard unchanged, yet the message below still shows.
            default:
                break;

        }

        InfoPanel.ShowMessage("Plane Copied to Clipboard", 5, false);
    }

    /// <summary>
    /// Works only with exactly three points, converted from the native CRS to Unity space and
    /// passed to CreatePlane(Plane). Any other count returns false and changes nothing.
    /// </summary>
    public bool MakePlaneFromPoints()
    {
        var planeCreated = false;
        if (ViewerPlane.planePoints.Count == 3)
        {
            planeCreated = CreatePlane(new Plane(CrsConverter.NativeCrsToUnityPoint(ViewerPlane.planePoints[0]), CrsConverter.NativeCrsToUnityPoint(ViewerPlane.planePoints[1]), CrsConverter.NativeCrsToUnityPoint(ViewerPlane.planePoints[2])));
        }
        return planeCreated;
    }

    /// <summary>
    /// Stores the plane in native form, then meshes it against the current model's bounding box.
    /// Two or fewer vertices means there is no polygon, so it returns false and PlaneCreated stays
    /// as it was. Otherwise the gizmo is centred on the polygon and aimed along the plane, and the
    /// vertex overload finishes creation.
    /// </summary>
    public bool CreatePlane(Plane plane)
    {
        var planeCreated = false;

        // create native crs plane
        ViewerPlane.plane = CrsConverter.UnityPlaneToNative(plane);

        // draw unity version
        var vertices = PlaneHelper.CreatePlaneObject(ViewerPlane, ModelMaths.GetBoundingBox(ViewerModel.Instance.CurrentModel), PlaneMaterial, gameObject);

        if (vertices.Count <= 2)
        {
            Debug.Log("not enough vertices");
        }
        else
        {
            var centrePoint = GetCentreOfFoldedPolygon(vertices);
            GizmoNormal.transform.position = centrePoint;
            GizmoNormal.transform.right = -CrsConverter.NativePlaneToUnity(ViewerPlane.plane).normal; //- because a transform normal is opposite from a plane normal
            GizmoNormal.SetActive(Selected); // if we are moving the gizmo we don't want it hidden

            CreatePlane(vertices);
            planeCreated = true;
        }
        return planeCreated;
    }

    /// <summary>
    /// Shifts every defining point by the movement converted to a native CRS direction, then
    /// rebuilds the plane from points 2, 1 and 0 in that order, which sets which side the normal
    /// faces. The mesh is rebuilt and OnPlaneMoved fires, but only clipping planes publish
    /// ClippingPlaneChanged.
    /// </summary>
    public virtual void MoveNormal(Vector3 unityMovement)
    {
        var nativeMovement = CrsConverter.UnityToNativeCrsDirection(unityMovement);

        // update normal, by moving each point
        for (int i=0;i<ViewerPlane.planePoints.Count;i++)
        {
            ViewerPlane.planePoints[i] += nativeMovement;
        }

        // update plane, because plane normal is important in code, not the points values
        ViewerPlane.plane = new Plane(ViewerPlane.planePoints[2], ViewerPlane.planePoints[1], ViewerPlane.planePoints[0]);

        Vertices = PlaneHelper.CreatePlaneObject(ViewerPlane, ModelMaths.GetBoundingBox(ViewerModel.Instance.CurrentModel), PlaneMaterial, gameObject);
        OnPlaneMoved.Invoke();

        if (ViewerPlane.isClipping)
        {
            // notify subscribers that a plane has moved
            PubSub.Hub.Default.Publish<ClippingPlaneChanged>(null);
        }
    }

    /// <summary>
    /// Refits the plane to planePoints as they stand without moving any point, then rebuilds the
    /// mesh, hides the gizmo and re-aims it along the new normal. Does nothing until the plane has
    /// been created.
    /// </summary>
    public virtual void MovePoint(Transform transform)
    {
        if (PlaneCreated)
        {
            // update plane, because plane normal is important in code, not the points values
            ViewerPlane.plane = new Plane(ViewerPlane.planePoints[2], ViewerPlane.planePoints[1], ViewerPlane.planePoints[0]);

            Vertices = PlaneHelper.CreatePlaneObject(ViewerPlane, ModelMaths.GetBoundingBox(ViewerModel.Instance.CurrentModel), PlaneMaterial, gameObject);

            // set gizmo
            GizmoNormal.SetActive(false);
            GizmoNormal.transform.right = -CrsConverter.NativePlaneToUnity(ViewerPlane.plane).normal; //- because a transform normal is opposite from a plane normal
            OnPlaneMoved.Invoke();

            if (ViewerPlane.isClipping)
            {
                // notify subscribers that a plane has moved
                PubSub.Hub.Default.Publish<ClippingPlaneChanged>(null);
            }
        }
    }
}
