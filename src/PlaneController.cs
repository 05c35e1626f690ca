/*
 * Manages the section planes of the loaded model: builds their game objects, keeps the finished
 * ones in planes, feeds their clipping state to the global shader and saves or loads them as JSON
 * per model. Interactive creation goes through a Start method, which holds one unfinished plane in
 * planeBeingCreated until its controller raises OnPlaneCreated and the plane joins planes.
 * Loading, duplicating and manual planes instead rebuild game objects from stored native-CRS data
 * through AddPlaneGameObject and the AddComplete methods. Creating, moving, toggling, flipping and
 * deleting planes re-run SetupClippingPlaneShader, which pushes up to 30 planes into shared shader
 * arrays.
 */
using Assets.Plane;
using Newtonsoft.Json;
using PubSub;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using log4net;
using Assets.SurveyViewer.Model;
using Assets.SurveyViewer.View;

public class PlaneController : MonoBehaviour
{
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// The type tag stored with each plane. AddPlaneGameObject switches on it to pick the prefab
    /// and controller, and BasePlane has no case there, so a plane tagged with it gets no game
    /// object.
    /// </summary>
    public enum PlaneType
    {
        BasePlane,
        ThreePointPlane,
        OnePointPlaneHorizontal,
        TwoPointPlaneVertical,
        NormalPlaneVertical,
        NormalPlaneHorizontal,
        ManualPlane
    }

    /// <summary>
    /// Capacity of the shader section arrays below; SetupClippingPlaneShader passes at most this
    /// many planes and ignores the rest of the list.
    /// </summary>
    private const int MAX_NUMBER_OF_PLANES = 30;
    public ViewerController viewerController;
    /// <summary>
    /// The single plane whose points are still being placed. It is not in planes until its
    /// controller raises OnPlaneCreated, and while it is non-null EnablePlanes(true) does nothing.
    /// </summary>
    private BasePlaneController planeBeingCreated;

    /// <summary>
    /// Reused buffers for the global shader arrays, each MAX_NUMBER_OF_PLANES long: a point on each
    /// plane, its normal, and 1 or -1 for clipping on or off.
    /// </summary>
    private Vector4[] sectionPoints;
    private Vector4[] sectionPlanes;
    private float[] sectionPlaneClipEnabled;

    /// <summary>
    /// Name of the current model file without extension, used as the name of the .planes save file;
    /// empty when no survey is loaded.
    /// </summary>
    public string ModelId { get; set; }

    public PlaneList planes { get; set; }

    /// <summary>
    /// Fills every shader slot with a zero vector and -1, so clipping starts off in all 30 slots
    /// before any upload.
    /// </summary>
    public PlaneController()
    {
        sectionPoints = new Vector4[MAX_NUMBER_OF_PLANES];
        sectionPlanes = new Vector4[MAX_NUMBER_OF_PLANES];
        sectionPlaneClipEnabled = new float[MAX_NUMBER_OF_PLANES];

        for (int i = 0; i < MAX_NUMBER_OF_PLANES; i++)
        {
            sectionPoints[i] = new Vector4();
            sectionPlanes[i] = new Vector4();
            sectionPlaneClipEnabled[i] = -1;
        }

        planes = new PlaneList();
        ModelId = "";
        planeBeingCreated = null;
    }

    /// <summary>
    /// Begins interactive creation of a three-point plane: drops any unfinished plane, instantiates
    /// the prefab, wires its events back into this controller and gives it a fresh ThreePointPlane.
    /// The new plane starts selected and enabled while every finished plane is disabled and
    /// deselected, until OnPlaneCreated or CancelPlaneBeingCreated re-enables them.
    /// </summary>
    public void StartThreePointPlane()
    {
        // Keeps at most one unfinished plane: a previous one is destroyed and the other planes
        // re-enabled before they are disabled again below.
        CancelPlaneBeingCreated();

        GameObject planeObject = Instantiate(Resources.Load("ThreePointPlane")) as GameObject;

        planeBeingCreated = planeObject.GetComponent<ThreePointPlaneController>();
        planeBeingCreated.OnPlaneCreated.AddListener(OnPlaneCreated);
        planeBeingCreated.OnDelete.AddListener(OnRequestPlaneDelete);
        planeBeingCreated.OnSelectCursor.AddListener(viewerController.OnCursorSelected);
        planeBeingCreated.OnPlaneMoved.AddListener(OnPlaneMoved);
        planeBeingCreated.ViewerControllerObj = viewerController;
        planeBeingCreated.planeController = this;
        planeBeingCreated.ViewerPlane = new ThreePointPlane();
        planeBeingCreated.ViewerPlane.gameObject = planeObject;
        planeBeingCreated.Selected = true;
        planeBeingCreated.Enabled = true;

        // Disabling is never refused; re-enabling stays blocked by EnablePlanes until
        // planeBeingCreated is cleared.
        EnablePlanes(false);
        DeselectAllPlanes();

        InfoPanel.ShowMessage("Press P and left-click to place points", 10);

        viewerController.SetDirty(true);
    }

    /// <summary>
    /// Same flow as StartThreePointPlane with the two-point vertical prefab, controller and model
    /// type.
    /// </summary>
    public void StartTwoPointPlaneVertical()
    {
        CancelPlaneBeingCreated();

        GameObject planeObject = Instantiate(Resources.Load("TwoPointPlaneVertical")) as GameObject;
        planeBeingCreated = planeObject.GetComponent<TwoPointPlaneVerticalController>();
        planeBeingCreated.OnPlaneCreated.AddListener(OnPlaneCreated);
        planeBeingCreated.OnDelete.AddListener(OnRequestPlaneDelete);
        planeBeingCreated.OnSelectCursor.AddListener(viewerController.OnCursorSelected);
        planeBeingCreated.OnPlaneMoved.AddListener(OnPlaneMoved);
        planeBeingCreated.ViewerControllerObj = viewerController;
        planeBeingCreated.planeController = this;
        planeBeingCreated.ViewerPlane = new TwoPointPlaneVertical();
        planeBeingCreated.ViewerPlane.gameObject = planeObject;
        planeBeingCreated.Selected = true;
        planeBeingCreated.Enabled = true;

        EnablePlanes(false);
        DeselectAllPlanes();

        InfoPanel.ShowMessage("Press P and left-click to place points", 10);

        viewerController.SetDirty(true);
    }

    /// <summary>
    /// Same flow as StartThreePointPlane with the one-point horizontal prefab, controller and model
    /// type.
    /// </summary>
    internal void StartOnePointPlaneHorizontal()
    {
        CancelPlaneBeingCreated();

        GameObject planeObject = Instantiate(Resources.Load("OnePointPlaneHorizontal")) as GameObject;
        planeBeingCreated = planeObject.GetComponent<OnePointPlaneHorizontalController>();
        planeBeingCreated.OnPlaneCreated.AddListener(OnPlaneCreated);
        planeBeingCreated.OnDelete.AddListener(OnRequestPlaneDelete);
        planeBeingCreated.OnSelectCursor.AddListener(viewerController.OnCursorSelected);
        planeBeingCreated.OnPlaneMoved.AddListener(OnPlaneMoved);
        planeBeingCreated.ViewerControllerObj = viewerController;
        planeBeingCreated.planeController = this;
        planeBeingCreated.ViewerPlane = new OnePointPlaneHorizontal();
        planeBeingCreated.ViewerPlane.gameObject = planeObject;
        planeBeingCreated.Selected = true;
        planeBeingCreated.Enabled = true;

        EnablePlanes(false);
        DeselectAllPlanes();

        InfoPanel.ShowMessage("Press P and left-click to place point", 10);

        viewerController.SetDirty(true);
    }

    /// <summary>
    /// Same flow as StartThreePointPlane with the vertical normal-plane prefab, controller and
    /// model type.
    /// </summary>
    internal void StartNormalPlaneVertical()
    {
        CancelPlaneBeingCreated();

        GameObject planeObject = Instantiate(Resources.Load("NormalPlaneVertical")) as GameObject;
        planeBeingCreated = planeObject.GetComponent<NormalPlaneVerticalController>();
        planeBeingCreated.OnPlaneCreated.AddListener(OnPlaneCreated);
        planeBeingCreated.OnDelete.AddListener(OnRequestPlaneDelete);
        planeBeingCreated.OnSelectCursor.AddListener(viewerController.OnCursorSelected);
        planeBeingCreated.OnPlaneMoved.AddListener(OnPlaneMoved);
        planeBeingCreated.ViewerControllerObj = viewerController;
        planeBeingCreated.planeController = this;
        planeBeingCreated.ViewerPlane = new NormalPlaneVertical();
        planeBeingCreated.ViewerPlane.gameObject = planeObject;
        planeBeingCreated.Selected = true;
        planeBeingCreated.Enabled = true;

        EnablePlanes(false);
        DeselectAllPlanes();

        InfoPanel.ShowMessage("Press P and left-click to place point", 10);

        viewerController.SetDirty(true);
    }

    /// <summary>
    /// Same flow as StartThreePointPlane with the horizontal normal-plane prefab, controller and
    /// model type.
    /// </summary>
    internal void StartNormalPlaneHorizontal()
    {
        CancelPlaneBeingCreated();

        GameObject planeObject = Instantiate(Resources.Load("NormalPlaneHorizontal")) as GameObject;
        planeBeingCreated = planeObject.GetComponent<NormalPlaneHorizontalController>();
        planeBeingCreated.OnPlaneCreated.AddListener(OnPlaneCreated);
        planeBeingCreated.OnDelete.AddListener(OnRequestPlaneDelete);
        planeBeingCreated.OnSelectCursor.AddListener(viewerController.OnCursorSelected);
        planeBeingCreated.OnPlaneMoved.AddListener(OnPlaneMoved);
        planeBeingCreated.ViewerControllerObj = viewerController;
        planeBeingCreated.planeController = this;
        planeBeingCreated.ViewerPlane = new NormalPlaneHorizontal();
        planeBeingCreated.ViewerPlane.gameObject = planeObject;
        planeBeingCreated.Selected = true;
        planeBeingCreated.Enabled = true;

        EnablePlanes(false);
        DeselectAllPlanes();

        InfoPanel.ShowMessage("Press P and left-click to place point", 10);

        viewerController.SetDirty(true);
    }

    /// <summary>
    /// Raised by a plane's controller after it moves; the plane's centre and normal feed the shader
    /// arrays, so they are rebuilt.
    /// </summary>
    private void OnPlaneMoved()
    {
        SetupClippingPlaneShader();
        viewerController.SetDirty(true);
    }

    /// <summary>
    /// Sets the Enabled flag of every finished plane's controller, skipping entries without a game
    /// object or controller. The plane being created is not in planes, so it is never touched here.
    /// </summary>
    public void EnablePlanes(bool enable)
    {
        if (enable && planeBeingCreated != null)
        {
            // don't enable planes whilst one is being created
            return;
        }

        foreach (BasePlane plane in planes)
        {
            if (plane.gameObject != null)
            {
                BasePlaneController controller = plane.gameObject.GetComponent<BasePlaneController>();
                if (controller != null)
                {
                    controller.Enabled = enable;
                }
            }
        }
    }

    /// <summary>
    /// Unlike EnablePlanes this has no null checks, so every listed plane must have a game object
    /// carrying a BasePlaneController.
    /// </summary>
    private void DeselectAllPlanes()
    {
        foreach (var plane in planes)
        {
            var controller = plane.gameObject.GetComponent<BasePlaneController>();
            controller.SelectPlane(false);
        }
    }

    private void SetupClipping()
    {
        SetupClippingPlaneShader();
    }

    /// <summary>
    /// Turns clipping on or off for the plane on the given object and announces it through the
    /// PubSub hub with a null payload. The shader is re-uploaded and the view marked dirty even
    /// when the object has no BasePlaneController.
    /// </summary>
    public void ToggleClippingPlane(GameObject planeObject)
    {
        var planeController = planeObject.GetComponent<BasePlaneController>();
        if (planeController != null)
        {
            planeController.ViewerPlane.isClipping = !planeController.ViewerPlane.isClipping;

            Hub.Default.Publish<ClippingPlaneChanged>(null);
        }
        SetupClipping();

        viewerController.SetDirty(true);
    }

    /// <summary>
    /// Reverses which side of the plane is clipped; SetupClippingPlaneShader then sends the negated
    /// normal and IsPointVisible inverts its side test.
    /// </summary>
    public void FlipClippingPlane(GameObject planeObject)
    {
        var planeController = planeObject.GetComponent<BasePlaneController>();

        if (planeController != null)
        {
            planeController.ViewerPlane.isClippingFlipped = !planeController.ViewerPlane.isClippingFlipped;

            Hub.Default.Publish<ClippingPlaneChanged>(null);
        }

        SetupClipping();
        viewerController.SetDirty(true);
    }

    /// <summary>
    /// Delete request raised by a plane's controller. A clipping plane announces the change here,
    /// and DeletePlane then switches its clipping off before removing it.
    /// </summary>
    private void OnRequestPlaneDelete(BasePlaneController planeController)
    {
        var controller = planeController.gameObject.GetComponent<BasePlaneController>();

        if (controller != null)
        {
            if (controller.ViewerPlane.isClipping)
            {
                Hub.Default.Publish<ClippingPlaneChanged>(null);
            }

            DeletePlane(planeController.gameObject);
        }

        viewerController.SetDirty(true);
    }

    /// <summary>
    /// Listener on every controller's OnPlaneCreated and the only place in this class where a plane
    /// joins planes. It ends the creation state, re-enables all planes and re-uploads the shader
    /// arrays so the new plane takes part.
    /// </summary>
    private void OnPlaneCreated(BasePlaneController planeController)
    {
        planes.Add(planeController.ViewerPlane);
        planeBeingCreated = null;
        EnablePlanes(true);
        SetupClipping();
    }

    /// <summary>
    /// Rebuilds a game object for a plane restored from storage or cloned, from its stored points.
    /// The plane starts unselected and enabled, and reaches planes only through the OnPlaneCreated
    /// listener wired here.
    /// </summary>
    public void AddCompleteThreePointPlane(ThreePointPlane plane)
    {
        GameObject planeObject = Instantiate(Resources.Load("ThreePointPlane")) as GameObject;
        ThreePointPlaneController controller = planeObject.GetComponent<ThreePointPlaneController>();
        controller.OnPlaneCreated.AddListener(OnPlaneCreated);
        controller.OnDelete.AddListener(OnRequestPlaneDelete);
        controller.OnPlaneMoved.AddListener(OnPlaneMoved);
        controller.ViewerControllerObj = viewerController;
        controller.planeController = this;
        controller.ViewerPlane = plane;
        controller.Selected = false;
        controller.Enabled = true;
        // Links the model back to its object, which DeletePlane, HidePlanes and RemovePlanes use
        // to find or act on it.
        plane.gameObject = planeObject;

        // Stored points are in the native CRS. They are copied out first because planePoints is
        // cleared before the replay, then each is converted to Unity space as it goes to AddPoint;
        // for example, a plane saved with three points is cleared and the three copies are fed to
        // AddPoint one at a time.
        List<Vector3> nativePlanePoints = new List<Vector3>();
        foreach (var point in plane.planePoints)
        {
            nativePlanePoints.Add(point);
        }
        plane.planePoints.Clear();
        foreach (var point in nativePlanePoints)
        {
            controller.AddPoint(CrsConverter.NativeCrsToUnityPoint(point));
        }
    }

    /// <summary>
    /// Same rebuild as AddCompleteThreePointPlane with the two-point vertical prefab and
    /// controller.
    /// </summary>
    private void AddCompleteTwoPointPlaneVertical(TwoPointPlaneVertical plane)
    {
        GameObject planeObject = Instantiate(Resources.Load("TwoPointPlaneVertical")) as GameObject;
        TwoPointPlaneVerticalController controller = planeObject.GetComponent<TwoPointPlaneVerticalController>();
        controller.OnPlaneCreated.AddListener(OnPlaneCreated);
        controller.OnDelete.AddListener(OnRequestPlaneDelete);
        controller.OnPlaneMoved.AddListener(OnPlaneMoved);
        controller.ViewerControllerObj = viewerController;
        controller.planeController = this;
        controller.ViewerPlane = plane;
        controller.Selected = false;
        controller.Enabled = true;
        plane.gameObject = planeObject;

        List<Vector3> nativePlanePoints = new List<Vector3>();
        foreach (var point in plane.planePoints)
        {
            nativePlanePoints.Add(point);
        }
        plane.planePoints.Clear();
        foreach (var point in nativePlanePoints)
        {
            controller.AddPoint(CrsConverter.NativeCrsToUnityPoint(point));
        }
    }

    /// <summary>
    /// Same rebuild as AddCompleteThreePointPlane with the one-point horizontal prefab and
    /// controller.
    /// </summary>
    private void AddCompleteOnePointPlaneHorizontal(OnePointPlaneHorizontal plane)
    {
        GameObject planeObject = Instantiate(Resources.Load("OnePointPlaneHorizontal")) as GameObject;
        OnePointPlaneHorizontalController controller = planeObject.GetComponent<OnePointPlaneHorizontalController>();
        controller.OnPlaneCreated.AddListener(OnPlaneCreated);
        controller.OnDelete.AddListener(OnRequestPlaneDelete);
        controller.OnPlaneMoved.AddListener(OnPlaneMoved);
        controller.ViewerControllerObj = viewerController;
        controller.planeController = this;
        controller.ViewerPlane = plane;
        controller.Selected = false;
        controller.Enabled = true;
        plane.gameObject = planeObject;

        List<Vector3> nativePlanePoints = new List<Vector3>();
        foreach (var point in plane.planePoints)
        {
            nativePlanePoints.Add(point);
        }
        plane.planePoints.Clear();
        foreach (var point in nativePlanePoints)
        {
            controller.AddPoint(CrsConverter.NativeCrsToUnityPoint(point));
        }
    }

    /// <summary>
    /// As the other rebuilds, but each point is passed together with the plane's stored normal,
    /// converted as a direction rather than a position.
    /// </summary>
    private void AddCompleteNormalPlaneVertical(NormalPlaneVertical plane)
    {
        GameObject planeObject = Instantiate(Resources.Load("NormalPlaneVertical")) as GameObject;
        NormalPlaneVerticalController controller = planeObject.GetComponent<NormalPlaneVerticalController>();
        controller.OnPlaneCreated.AddListener(OnPlaneCreated);
        controller.OnDelete.AddListener(OnRequestPlaneDelete);
        controller.OnPlaneMoved.AddListener(OnPlaneMoved);
        controller.ViewerControllerObj = viewerController;
        controller.planeController = this;
        controller.ViewerPlane = plane;
        controller.Selected = false;
        controller.Enabled = true;
        plane.gameObject = planeObject;

        List<Vector3> nativePlanePoints = new List<Vector3>();
        foreach (var point in plane.planePoints)
        {
            nativePlanePoints.Add(point);
        }
        plane.planePoints.Clear();
        foreach (var point in nativePlanePoints)
        {
            controller.AddPoint(CrsConverter.NativeCrsToUnityPoint(point), CrsConverter.NativeCrsToUnityDirection(plane.normalPoint));
        }
    }

    /// <summary>
    /// Same rebuild as AddCompleteNormalPlaneVertical with the horizontal prefab and controller.
    /// </summary>
    private void AddCompleteNormalPlaneHorizontal(NormalPlaneHorizontal plane)
    {
        GameObject planeObject = Instantiate(Resources.Load("NormalPlaneHorizontal")) as GameObject;
        NormalPlaneHorizontalController controller = planeObject.GetComponent<NormalPlaneHorizontalController>();
        controller.OnPlaneCreated.AddListener(OnPlaneCreated);
        controller.OnDelete.AddListener(OnRequestPlaneDelete);
        controller.OnPlaneMoved.AddListener(OnPlaneMoved);
        controller.ViewerControllerObj = viewerController;
        controller.planeController = this;
        controller.ViewerPlane = plane;
        controller.Selected = false;
        controller.Enabled = true;
        plane.gameObject = planeObject;

        List<Vector3> nativePlanePoints = new List<Vector3>();
        foreach (var point in plane.planePoints)
        {
            nativePlanePoints.Add(point);
        }
        plane.planePoints.Clear();
        foreach (var point in nativePlanePoints)
        {
            controller.AddPoint(CrsConverter.NativeCrsToUnityPoint(point), CrsConverter.NativeCrsToUnityDirection(plane.normalPoint));
        }
    }

    /// <summary>
    /// The incoming plane is treated as native CRS, since AddCompleteManualPlane converts it with
    /// NativePlaneToUnity. A false result from CreatePlane is reported to the user instead of
    /// marking the view dirty.
    /// </summary>
    public void AddManualPlane(UnityEngine.Plane plane)
    {
        ManualPlane manualPlane = new ManualPlane { plane = plane };
        if (AddCompleteManualPlane(manualPlane))
        {
            viewerController.SetDirty(true);
        }
        else
        {
            PopupMessageUI.ShowMessage("Error", "Failed to create plane - is it out of bounds?", TextMessageType.None);
        }
    }

    /// <summary>
    /// Builds the game object for a manual plane and returns whether the controller's CreatePlane
    /// accepted it; the load path through AddPlaneGameObject ignores that result.
    /// </summary>
    private bool AddCompleteManualPlane(ManualPlane plane)
    {
        GameObject planeObject = Instantiate(Resources.Load("ManualPlane")) as GameObject;
        ManualPlaneController controller = planeObject.GetComponent<ManualPlaneController>();
        controller.OnPlaneCreated.AddListener(OnPlaneCreated);
        controller.OnDelete.AddListener(OnRequestPlaneDelete);
        controller.OnPlaneMoved.AddListener(OnPlaneMoved);
        controller.ViewerControllerObj = viewerController;
        controller.planeController = this;
        controller.ViewerPlane = plane;
        controller.Selected = false;
        controller.Enabled = true;
        plane.gameObject = planeObject;

        return controller.CreatePlane(CrsConverter.NativePlaneToUnity(plane.plane));
    }

    /// <summary>
    /// Clones the model of the plane on the given object and builds the copy through the same path
    /// as loaded planes, so it arrives unselected. Nothing happens for a null object.
    /// </summary>
    public void DuplicatePlane(GameObject planeToCopy)
    {
        if (planeToCopy != null)
        {
            BasePlane newPlane = planeToCopy.GetComponent<BasePlaneController>().ViewerPlane.Clone();
            AddPlaneGameObject(newPlane);

            viewerController.SetDirty(true);
        }
    }

    /// <summary>
    /// Destroys the unfinished plane, if any, and re-enables the finished ones; does nothing when
    /// no plane is in progress.
    /// </summary>
    private void CancelPlaneBeingCreated()
    {
        if (planeBeingCreated != null)
        {
            Destroy(planeBeingCreated.gameObject);
            // The field must be null before EnablePlanes(true), which otherwise returns early.
            planeBeingCreated = null;

            EnablePlanes(true);
        }
    }

    /// <summary>
    /// Subscribes to hub messages: a model load or unload swaps the plane set, and a CRS change
    /// re-projects it.
    /// </summary>
    private void Start()
    {
        Hub.Default.Subscribe<ModelHasBeenLoadedOrUnloaded>(this,
            msg => OnNewModelLoaded());

        Hub.Default.Subscribe<CrsHasBeenAppliedToView>(this,
            msg => OnCrsChanged());
    }

    private void Update()
    {
        HandleKeyPresses();
    }

    /// <summary>
    /// Releasing Delete or Backspace abandons the plane being placed; finished planes are not
    /// affected.
    /// </summary>
    private void HandleKeyPresses()
    {
        if (Input.GetKeyUp(KeyCode.Delete) || Input.GetKeyUp(KeyCode.Backspace))
        {
            CancelPlaneBeingCreated();
        }
    }

    /// <summary>
    /// Persists the planes of the current model on exit.
    /// </summary>
    void OnApplicationQuit()
    {
        SavePlanesFile();
    }

    /// <summary>
    /// Shows or hides every finished plane's object; clipping flags and shader arrays are left as
    /// they are.
    /// </summary>
    public void HidePlanes(bool hide)
    {
        foreach (var plane in planes)
        {
            plane.gameObject.SetActive(!hide);
        }
    }

    public void OnCrsChanged()
    {
        // Save and Load with the new CRS
        SavePlanesFile();
        // Saving writes the points in the native CRS and loading converts them with the new CRS,
        // so the round trip re-projects every plane into the new Unity space.
        LoadPlanesFile();
    }

    /// <summary>
    /// Saves the previous model's planes before switching, then loads the new model's file.
    /// Example: a meta file name of survey.dat gives ModelId survey and the file survey.planes
    /// under persistentDataPath. With no survey loaded the planes are removed and ModelId cleared,
    /// so the next switch skips the save.
    /// </summary>
    public void OnNewModelLoaded()
    {
        if (ModelId != "")
        {
            SavePlanesFile();
        }

        if (ViewerModel.Instance.CurrentSurvey != null)
        {
            ModelId = Path.GetFileNameWithoutExtension(ViewerModel.Instance.CurrentMeta.FileName);
            LoadPlanesFile();
        }
        else
        {
            RemovePlanes();
            ModelId = "";
        }
    }

    /// <summary>
    /// Replaces the current planes with those in the model's .planes JSON file. With no file the
    /// list stays empty and the shader gets zero planes.
    /// </summary>
    public void LoadPlanesFile()
    {
        RemovePlanes();

        string path = Path.Combine(Application.persistentDataPath, ModelId) + ".planes";

        if (File.Exists(path))
        {
            PlaneList loadedPlanes = JsonConvert.DeserializeObject<PlaneList>(File.ReadAllText(path));

            LoadPlanes(loadedPlanes);
        }

        SetupClipping();
    }

    /// <summary>
    /// Clears the current planes and rebuilds a game object for each entry; entries whose type has
    /// no case in AddPlaneGameObject get none.
    /// </summary>
    public void LoadPlanes(List<BasePlane> planesList)
    {
        RemovePlanes();

        // Load the planes
        foreach (BasePlane plane in planesList)
        {
            AddPlaneGameObject(plane);
        }

        SetupClipping();
    }

    /// <summary>
    /// Tests a Unity-space point against every clipping plane in the native CRS. GetSide is true on
    /// the side the normal points to, and XOR with the flip flag picks the hidden side: an
    /// unflipped plane hides points where GetSide is true, a flipped one those where it is false.
    /// With no clipping planes every point is visible.
    /// </summary>
    internal bool IsPointVisible(Vector3 point)
    {
        Vector3 nativePoint = CrsConverter.UnityToNativeCrsPoint(point);

        foreach (var plane in planes)
        {
            if (plane.isClipping)
            {
                if (plane.plane.GetSide(nativePoint) ^ plane.isClippingFlipped)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Dispatches on the stored type tag to the matching rebuild. The as cast yields null if the
    /// object's class does not match its tag.
    /// </summary>
    private void AddPlaneGameObject(BasePlane basePlane)
    {
        switch (basePlane.planeType)
        {
            case PlaneType.ThreePointPlane:
                AddCompleteThreePointPlane(basePlane as ThreePointPlane);
                break;
            case PlaneType.OnePointPlaneHorizontal:
                AddCompleteOnePointPlaneHorizontal(basePlane as OnePointPlaneHorizontal);
                break;
            case PlaneType.TwoPointPlaneVertical:
                AddCompleteTwoPointPlaneVertical(basePlane as TwoPointPlaneVertical);
                break;
            case PlaneType.NormalPlaneVertical:
                AddCompleteNormalPlaneVertical(basePlane as NormalPlaneVertical);
                break;
            case PlaneType.NormalPlaneHorizontal:
                AddCompleteNormalPlaneHorizontal(basePlane as NormalPlaneHorizontal);
                break;
            case PlaneType.ManualPlane:
                AddCompleteManualPlane(basePlane as ManualPlane);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Writes one shader slot per plane in list order, up to MAX_NUMBER_OF_PLANES. Each slot holds
    /// the centre of the polygon where the plane cuts the current model's bounding box, the
    /// Unity-space normal, negated when flipped, and 1 or -1 for clipping. Example: with 32 planes,
    /// slots 0 to 29 are filled, _NumberOfPlanes is 30 and the last two planes have no effect.
    /// </summary>
    private void SetupClippingPlaneShader()
    {
        int i = 0;
        foreach (var plane in planes)
        {
            if (i < MAX_NUMBER_OF_PLANES)
            {
                var unityPlaneCentrePoints = PlaneHelper.GetCentreOfPlanarPloygon(
                    PlaneHelper.IntersectPlaneWithBounds(
                        CrsConverter.NativePlaneToUnity(plane.plane),
                        ModelMaths.GetBoundingBox(ViewerModel.Instance.CurrentModel)));

                sectionPoints[i] = unityPlaneCentrePoints;

                if (plane.isClippingFlipped)
                {
                    sectionPlanes[i] = -CrsConverter.NativeCrsToUnityDirection(plane.plane.normal);
                }
                else
                {
                    sectionPlanes[i] = CrsConverter.NativeCrsToUnityDirection(plane.plane.normal);
                }

                sectionPlaneClipEnabled[i] = plane.isClipping ? 1 : -1;

                ++i;
            }
        }

        // Only the first i slots are refreshed here, while the arrays are always sent at their
        // full length of 30.
        Shader.SetGlobalInt("_NumberOfPlanes", i);
        Shader.SetGlobalVectorArray("_SectionPoints", sectionPoints);
        Shader.SetGlobalVectorArray("_SectionPlanes", sectionPlanes);
        Shader.SetGlobalFloatArray("_SectionClipEnabled", sectionPlaneClipEnabled);
    }

    /// <summary>
    /// Drops any unfinished plane, destroys every finished plane's object and empties the list. The
    /// shader arrays are not refreshed here; callers such as LoadPlanes re-upload afterwards.
    /// </summary>
    private void RemovePlanes()
    {
        CancelPlaneBeingCreated();

        // Remove the planes
        foreach (var plane in planes)
        {
            if (plane.gameObject != null)
            {
                Destroy(plane.gameObject);
            }
        }

        planes.Clear();
    }

    /// <summary>
    /// Serialises the whole list as indented JSON to persistentDataPath/ModelId.planes, overwriting
    /// any earlier file; coordinates stay in the native CRS that the AddComplete methods expect on
    /// load.
    /// </summary>
    public void SavePlanesFile()
    {
        var path = Path.Combine(Application.persistentDataPath, ModelId) + ".planes";

        var jsonPlanes = JsonConvert.SerializeObject(planes, Formatting.Indented);

        File.WriteAllText(path, jsonPlanes);
    }

    /// <summary>
    /// Removes the first listed plane whose object matches. A clipping plane is first toggled off,
    /// which announces the change and re-uploads the shader while it is still listed; after removal
    /// the shader is rebuilt again so later planes shift down one slot.
    /// </summary>
    public void DeletePlane(GameObject gameObject)
    {
        if (gameObject != null)
        {
            for (int i = 0; i < planes.Count; i++)
            {
                if (planes[i].gameObject == gameObject)
                {
                    var planeController = gameObject.GetComponent<BasePlaneController>();
                    if (planeController != null && planeController.ViewerPlane.isClipping)
                    {
                        ToggleClippingPlane(planeController.gameObject);
                    }

                    Destroy(planes[i].gameObject);
                    planes.RemoveAt(i);

                    SetupClippingPlaneShader();

                    viewerController.SetDirty(true);

                    break;
                }
            }
        }
    }
}
