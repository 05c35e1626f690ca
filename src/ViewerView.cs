/*
 * Drives the main camera of the survey viewer from the mouse, the keyboard and a SpaceNavigator 3D
 * controller, and keeps the projection, centre of rotation and normal-mix shader value in step
 * with the loaded model. Each frame Update reads input while a model is loaded and input is
 * enabled. Rotations are applied at once around the centre of rotation. Pans, controller moves and
 * zooms are added into one translation vector, which moves the camera in a single step. After each
 * move the camera pose is cached in native CRS coordinates, so ApplyCrs can re-place the camera
 * when the model's transform changes and GetViewState can save the view. Projection, ortho size
 * and normal-mix changes are published on the PubSub hub and applied by the handlers that Start
 * subscribes, and animated moves run as iTween tweens whose completion callbacks are looked up by
 * method name.
 */
using UnityEngine;
using System;
using Assets.SurveyViewer.Model;
using System.Collections;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using UnityEngine.UI;
using PubSub;

    /// <summary>
    /// Public fields can be set in the Unity inspector; rotationOriginMarker, viewerController,
    /// MainUI, enabler, axisIndicator, PowerController and HeadingText are used without null
    /// checks, so each must be assigned before the first frame.
    /// </summary>
    public class ViewerView : MonoBehaviour {
        public GameObject rotationOriginMarker;
        public ViewerController viewerController;
        public MainUI MainUI;
        public Enabler enabler;
        public bool InvertYMouse = false;

        public Texture2D cursorRotate;
        public Texture2D cursorDrag;
        public Texture2D cursorPlane;

        /// <summary>
        /// The six axis-aligned views that SetCameraView can place the camera in, each framed on
        /// the model's bounding box.
        /// </summary>
        public enum CameraView { top, bottom, front, back, left, right }
        /// <summary>
        /// Mapped to textures and hotspots in SetCursorType; normal passes a null texture, which
        /// restores the system cursor.
        /// </summary>
        public enum CursorType { normal, drag, rotate, plane }
        public enum Mode { Flying, Static };

        public Mode CameraMode = Mode.Static;
        /// <summary>
        /// Degrees per rotation step in GetRotationInput, with Shift choosing the fast value;
        /// RotateCameraVertical and RotateCameraHorizontal still clamp each step to
        /// MaxRotationAngle, so a fast step of 11.25 turns the camera by 10 degrees.
        /// </summary>
        public float RotationDegreesSlow = 1.0f;
        public float RotationDegreesFast = 11.25f;
        /// <summary>
        /// Distance from the double-clicked surface point at which FocusOnModelAtMousePosition
        /// leaves a perspective camera.
        /// </summary>
        public float CameraDistanceWhenZoomingIn = 10f;
        public float TranslationMetresSlow = 0.1f;
        public float TranslationMetresFast = 1.0f;
        /// <summary>
        /// In perspective mode, Shift multiplies only the zoom part of this frame's translation by
        /// this factor (see GetZoomInput).
        /// </summary>
        public float ZoomSpeedFast = 3.0f;
        public float OrthoZoomSpeedSlow = 0.5f;
        public float OrthoZoomSpeedFast = 2f;
        /// <summary>
        /// Right-drag rotation is mouseMovement times this times 5 degrees; a 20 pixel move gives
        /// 0.2 * 3 * 5 = 3 degrees.
        /// </summary>
        public float MouseSensitivity = 3f;
        /// <summary>
        /// Lower limit for the ortho size when zooming in from the keyboard, the scroll wheel or
        /// the SpaceNavigator.
        /// </summary>
        public float MinOrthoSize = 0.05f;
        /// <summary>
        /// Unity mouse button indices; LeftMouseButton keeps the int default of 0, which is Unity's
        /// index for the left button.
        /// </summary>
        readonly int RightMouseButton = 1;        
        readonly int MiddleMouseButton = 2;
        readonly int LeftMouseButton;
        /// <summary>
        /// Passed to PowerController.NormalFrameRate; Ctrl+Q cycles it through 15, 30, 45 and 60.
        /// </summary>
        private int frameRate = 60;

        /// <summary>
        /// The follow-path orbit in Update works from the model's bounding box and does not read
        /// this list.
        /// </summary>
        public List<Vector3> waypoints = new List<Vector3>();        
        
        /// <summary>
        /// Radians per second added to the follow-path orbit angles, so one horizontal loop takes
        /// 2π / 0.05 ≈ 126 s and one vertical cycle takes 2π / 0.1 ≈ 63 s.
        /// </summary>
        private float xzRate = 0.05f;
        private float yRate = 0.1f;


        /// <summary>
        /// UpdateModel moves the model and each of its children onto this layer, and every raycast
        /// here is masked to it, so clicks and zoom distances only ever hit the model.
        /// </summary>
        public const string MODELS_LAYER = "Models";

        /// <summary>
        /// Kept in native CRS coordinates and converted with CrsConverter.NativeCrsToUnityPoint
        /// wherever it is used as a Unity point, so it is re-placed from the same native value when
        /// ApplyCrs re-transforms the model.
        /// </summary>
        private Vector3 rotationOrigin;
        /// <summary>
        /// Screen position at the moment each button went down; the left one tells a click from a
        /// drag at release and is the point that later click raycasts use.
        /// </summary>
        private Vector3 mousePositionDownLeft;
        private Vector3 mousePositionDownRight;
        private Vector3 mousePositionDownMiddle;
        /// <summary>
        /// Set by FadeInRotationMarker and cleared by FadeOutRotationMarker, so the fade-in runs
        /// once per right-drag and not every frame.
        /// </summary>
        private bool rotationMarkerShowing;        

        /// <summary>
        /// Set from outside this class; InternalDisableInput is set while camera tweens run, and
        /// either one stops Update's input handling, OnClick and OnDoubleClick.
        /// </summary>
        public bool ExternalDisableInput { get; set; }
        private bool InternalDisableInput { get; set; }

        public GameObject canvas;
        public GameObject axisIndicator;
        public PowerController PowerController;

        bool showAnnotationShapes = true;
        /// <summary>
        /// Remembered apart from the indicator's active state, so that leaving print-screen mode
        /// restores the user's choice.
        /// </summary>
        bool showAxisIndicator = true;   

        /// <summary>
        /// Chooses between the two SpaceNavigator mappings in Update; toggled with Ctrl+3.
        /// </summary>
        bool fly3dController = false;

        /// <summary>
        /// Follow-path orbit angles in radians; they keep growing and are only used through Cos and
        /// Sin.
        /// </summary>
        float currentXZPosition = 0;
        float currentYPosition = 0;

        bool followPath = false;
        /// <summary>
        /// Stays in the range 0 to 1 when changed with N and M; also set by the SetNormalMix
        /// handler and the chapter tween.
        /// </summary>
        float normalMix = 0f;

        bool printScreenMode;
        bool showAnnotations = true;

        public CursorType DefaultCursor;

        /// <summary>
        /// The model's transform as loaded, before any CRS transform; ApplyCrs resets to these
        /// first so that applying CRSes one after another does not stack.
        /// </summary>
        private Vector3 modelNativePosition;
        private Quaternion modelNativeRotation;
        private Vector3 modelNativeScale;
        /// <summary>
        /// Camera pose in native CRS coordinates, refreshed by SaveCameraToNativePosition; a zero
        /// position means no pose has been stored yet, and ApplyCrs then leaves the camera where it
        /// is.
        /// </summary>
        private Vector3 cameraNativePosition;
        private Vector3 cameraNativeForward;


        private bool IsInputDisabled()
        {
            // Either flag alone disables input.
            return InternalDisableInput || ExternalDisableInput;
        }
                    
        void Start () {
            rotationOrigin = Vector3.zero;
            rotationOriginMarker.transform.position = rotationOrigin;
            // Starts the marker fading to fully transparent; its completion callback deactivates
            // it.
            FadeOutRotationMarker();
            clickCount = 0;

            // Every key read through keyBoardKeys[...] elsewhere in this class must be registered
            // here, or the dictionary indexer throws KeyNotFoundException in that frame's Update.
            keyBoardKeys = new Dictionary<KeyCode, KeyboardKey>()
            {
                 { KeyCode.W, new KeyboardKey(KeyCode.W) },
                        { KeyCode.S, new KeyboardKey(KeyCode.S) },
                        { KeyCode.A, new KeyboardKey(KeyCode.A) },
                        { KeyCode.D, new KeyboardKey(KeyCode.D) },
                        { KeyCode.Q, new KeyboardKey(KeyCode.Q) },
                        { KeyCode.E, new KeyboardKey(KeyCode.E) },
                        { KeyCode.N, new KeyboardKey(KeyCode.N) },
                        { KeyCode.M, new KeyboardKey(KeyCode.M) },
                       { KeyCode.UpArrow, new KeyboardKey(KeyCode.UpArrow) },
                        { KeyCode.DownArrow, new KeyboardKey(KeyCode.DownArrow) },
                        { KeyCode.LeftArrow, new KeyboardKey(KeyCode.LeftArrow) },
                        { KeyCode.RightArrow,new KeyboardKey(KeyCode.RightArrow ) }
                    };
            
            // The handler re-transforms the model and camera, then publishes
            // CrsHasBeenAppliedToView as the acknowledgement.
            Hub.Default.Subscribe<ApplyCrsToView>(
                this, (ApplyCrsToView msg) => {
                    ApplyCrs(msg.crs);
                    Hub.Default.Publish<CrsHasBeenAppliedToView>();
                });

            // UpdateModel covers both load and unload; the message's IsLoading flag is copied into
            // the reply unchanged.
            Hub.Default.Subscribe<LoadOrUnloadModel>(
                this, (LoadOrUnloadModel msg) => {
                    UpdateModel();
                    Hub.Default.Publish(new ModelHasBeenLoadedOrUnloaded() { HasLoaded = msg.IsLoading });
                });

            // The handler for every projection switch: ToggleCameraProjection publishes this
            // message rather than changing the camera itself.
            Hub.Default.Subscribe<SetOrthographicCamera>(
                this, (SetOrthographicCamera msg) => {
                    SetupProjection(msg.IsOrtho);
                });

            Hub.Default.Subscribe<SetNormalMixMsg>(
                this, (SetNormalMixMsg msg) => {
                   SetNormalMix(msg.Mix);
                });

            // Every ortho size change in this class is published as SetOrthoHeight and lands here;
            // Prefix, when set, labels the viewport-size message.
            Hub.Default.Subscribe<SetOrthoHeight>(
                this, (SetOrthoHeight msg) => {
                    SetCameraOrthographicSize(msg.Size, msg.Prefix);
                });
        }


        void Awake() {
                  
            // Lets the system's own sleep timeout apply to the screen.
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
            
            PowerController.NormalFrameRate = frameRate;
            // Turns vSync off, so Unity's frame rate is not tied to the display refresh.
            QualitySettings.vSyncCount = 0;                             
        }
        
        /// <summary>
        /// Tracks whether the resolution has already been set for the current fullscreen session.
        /// </summary>
        bool isFullScreen = false;

        void Update () {
            
            // On entering fullscreen the resolution is set once, to the last entry of
            // Screen.resolutions; the flag stops SetResolution repeating every frame and is
            // cleared on leaving, so the next entry sets it again.
            if (Screen.fullScreen == true && isFullScreen == false) {
                Screen.SetResolution(Screen.resolutions[Screen.resolutions.Length - 1].width, Screen.resolutions[Screen.resolutions.Length - 1].height, true);
                isFullScreen = true;
            }


            if (Screen.fullScreen == false && isFullScreen == true) {
                isFullScreen = false;
            }


            // All input handling needs a loaded model, since many of the helpers below read its
            // bounding box or raycast against it.
            if (false == IsInputDisabled() && ViewerModel.Instance.CurrentModel != null) {
                
                // F12 toggles print-screen mode: UI state, hidden planes, axis indicator and
                // background colour all change together.
                if (Input.GetKeyDown(KeyCode.F12)) {
                    printScreenMode = !printScreenMode;
                    if (printScreenMode) {
                        MainUI.SetupUI(global::MainUI.UIState.PrintScreen);
                    }
                    else {
                        MainUI.SetupUI(global::MainUI.UIState.NormalMode);
                    }
                    // HidePlanes is invoked with the new mode, so the planes are hidden while
                    // print-screen mode is on and shown again when it is off.
                    viewerController.HidePlanes.Invoke(printScreenMode);
                    
                    if (printScreenMode == false)
                       ShowAxisIndicator();
                    else 
                        axisIndicator.SetActive(false);

                    // White background in print-screen mode; otherwise the fixed viewer background
                    // colour is restored.
                    GetCamera().backgroundColor = printScreenMode ? Color.white : new Color(0.1921569f, 0.3019608f, 0.4745098f, 0f);

                }


                // X without Shift toggles the axis indicator (in print-screen mode it can only
                // switch it on); Shift+X is handled later in the frame by CameraSnapToAxis, and
                // the Shift check keeps the two apart.
                if (Input.GetKeyDown(KeyCode.X) && false == Input.GetKey(KeyCode.LeftShift) && false == Input.GetKey(KeyCode.RightShift)) {
                    if (printScreenMode) {
                        axisIndicator.SetActive(true);
                    }
                    else {
                        showAxisIndicator = !showAxisIndicator;
                        ShowAxisIndicator();
                    }
                }

                // Ctrl+H toggles annotations, and Ctrl+Shift+H toggles the annotation shapes, with
                // a three-second message.
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) {
                    if (Input.GetKeyDown(KeyCode.H)) {
                        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) {
                            showAnnotationShapes = !showAnnotationShapes;
                            if (showAnnotationShapes)
                                InfoPanel.ShowMessage("Showing all annotation shapes", 3);
                            else
                                InfoPanel.ShowMessage("Hiding all annotation shapes", 3);

                            viewerController.annotationController.ShowAnnotationShapes(showAnnotationShapes);
                            viewerController.SetDirty(true);
                        } else {
                            showAnnotations = !showAnnotations;                            
                            viewerController.annotationController.ShowAnnotations(showAnnotations);
                            viewerController.SetDirty(true);
                        }
                    }
                }

                // Shift+9 toggles the automatic orbit and sets PowerController.Enabled to the
                // opposite of followPath.
                if (Input.GetKeyDown(KeyCode.Alpha9))
                {
                    if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    {
                        followPath = !followPath;
                        PowerController.Enabled = !followPath;
                    }
                }

                // N and M step the normal mix by 0.1 and clamp it to 0 to 1, so 0.95 + 0.1 gives
                // 1; publishing it makes the SetNormalMix handler update the shader and show the
                // percentage.
                if (keyBoardKeys[KeyCode.N].CheckKey())
                {
                    normalMix -= 0.1f;
                    if (normalMix < 0f)
                        normalMix = 0f;
                    Hub.Default.Publish(new SetNormalMixMsg() { Mix = normalMix });
                }

                if (keyBoardKeys[KeyCode.M].CheckKey())
                {
                    normalMix += 0.1f;
                    if (normalMix > 1f)
                        normalMix = 1f;
                    Hub.Default.Publish(new SetNormalMixMsg() { Mix = normalMix });
                }


                // Orbit around the bounding box: x and z follow cos and sin of one angle times
                // 1.75 extents, and y follows sin of the other angle times 1.5 extents; at both
                // angles 0 the camera sits at centre.x + 1.75 * extents.x, level with the centre,
                // looking at the rotation origin.
                if (followPath)
                {
                    Bounds bounds = ModelMaths.GetBoundingBox(ViewerModel.Instance.CurrentModel);
                    currentXZPosition += xzRate * Time.deltaTime;
                    currentYPosition += yRate * Time.deltaTime;
                    var x = Mathf.Cos(currentXZPosition) * 1.75f;
                    var z = Mathf.Sin(currentXZPosition) * 1.75f;
                    var y = Mathf.Sin(currentYPosition) * 1.5f;
                    var pos = new Vector3(bounds.center.x + x * bounds.extents.x, bounds.center.y + y * bounds.extents.y, bounds.center.z + z * bounds.extents.z);
                    GetCamera().transform.position = pos;
                    GetCamera().transform.LookAt(CrsConverter.NativeCrsToUnityPoint(rotationOrigin));

                    // The camera was moved directly, so the cached native pose is refreshed here.
                    SaveCameraToNativePosition();
                }                

                // The cursor is chosen before this frame's press positions are recorded, so the
                // middle-button test compares against the position stored in the previous frame.
                DecideMouseCursor();                                
                
                if (Input.GetMouseButtonDown(LeftMouseButton)) {                                        
                    mousePositionDownLeft = Input.mousePosition;
                }
                
                if (Input.GetMouseButtonDown(RightMouseButton)) {
                    mousePositionDownRight = Input.mousePosition;                                                            
                }
                
                // Recorded every frame the translate button is held, not only on press, so the
                // drag cursor shows only while the mouse is moving.
                if (IsMouseTranslateButton()) {
                    mousePositionDownMiddle = Input.mousePosition;                    
                }
                                                        
                // The rotation marker fades in once a right-drag has moved away from its press
                // point and fades out when the button is released.
                if (Input.GetMouseButton(RightMouseButton)) {
                    if (mousePositionDownRight != Input.mousePosition) {
                        if (!rotationMarkerShowing) {
                            FadeInRotationMarker();
                        }                        
                    }                        
                }
                else if(rotationMarkerShowing) {
                    FadeOutRotationMarker();                                       
                }

                // A left release at exactly the press position counts as a click; any drag does
                // not. HandleClick defers the choice between single and double click to
                // ClickRoutine.
                if (Input.GetMouseButtonUp(LeftMouseButton)) {
                    FadeOutRotationMarker();
                    if (mousePositionDownLeft == Input.mousePosition) {
                        HandleClick();
                    }
                }

                // Collects this frame's mouse pan, key moves, SpaceNavigator moves and zoom; the
                // camera is moved once, further down.
                Vector3 p_Translate = new Vector3(0, 0, 0);

                MouseTranslation(ref p_Translate);

                // mouseMovement comes from the previous LateUpdate; a 0.5 move (50 pixels) gives
                // 0.5 * 3 * 5 = 7.5 degrees, and anything above 10 degrees is clamped by the
                // rotate methods.
                if (Input.GetMouseButton(RightMouseButton)) {
                    RotateCameraHorizontal(mouseMovement.x * MouseSensitivity * 5f);
                    RotateCameraVertical(-mouseMovement.y * MouseSensitivity * 5f);
                    if (mouseMovement.magnitude > 0)
                        viewerController.SetDirty(true);
                }                               
                
                // Rotations from Alt+keys are applied at once; the keys also read by
                // GetTranslationInput and GetZoomInput move the camera only while Alt is not held.
                GetRotationInput();

                GetTranslationInput(ref p_Translate);

                // The flying mapping moves and turns the camera by its own axes, while the model
                // mapping moves it the opposite way and rotates around the centre of rotation.
                if (fly3dController)
                    ApplySpaceNavigatorFlyingMode(ref p_Translate);
                else
                    ApplySpaceNavigatorModelMode(ref p_Translate);         
                
                GetZoomInput(ref p_Translate);

                // The summed translation is applied in a single step.
                GetCamera().transform.position = GetCamera().transform.position + p_Translate;

                // O toggles between perspective and orthographic through the hub.
                if (Input.GetKeyDown(KeyCode.O)) {
                    ToggleCameraProjection();
                }

                HandleCameraViewKeys();

                // Runs after the view keys, so Shift+X snaps whatever orientation those keys or
                // the tweens have left.
                CameraSnapToAxis();

                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) {
                    if (Input.GetKeyUp(KeyCode.Alpha3)) {
                        fly3dController = !fly3dController;
                        InfoPanel.ShowMessage("3D Controller Fly Mode: " + (fly3dController ? "On" : "Off"), 2);
                    }
                }

                // Ctrl+Q adds 15 to the frame rate and wraps past 60 back to 15: 60 → 75 → 15,
                // then 30, 45 and 60.
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) {
                    if (Input.GetKeyUp(KeyCode.Q)) {
                        int value = frameRate + 15;
                        if (value > 60) {
                            value = 15;
                        }
                        
                        frameRate = value;
                        InfoPanel.ShowMessage("Frame Rate: " + frameRate + " fps", 2);
                        PowerController.NormalFrameRate = frameRate;
                    }
                }

                // Rotations already save the pose inside the rotate methods, so only a non-zero
                // translation needs saving here.
                if (p_Translate != Vector3.zero) {                                     
                    SaveCameraToNativePosition();
                }

            }

        }


        private void LateUpdate()
        {
            // Runs after every Update, so during Update mousePositionAfterMovement holds the end
            // of the previous frame and lastmousePosition the frame before it; each pixel counts
            // 0.01, so a 50 pixel move gives a mouseMovement of 0.5.
            lastmousePosition = mousePositionAfterMovement;
            mouseMovement = new Vector3(-(mousePositionAfterMovement.x - Input.mousePosition.x) * 0.01f, -(mousePositionAfterMovement.y - Input.mousePosition.y) * 0.01f);
            mousePositionAfterMovement = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
        }

        void ToggleCameraProjection() {
            // Only publishes the request; the SetOrthographicCamera handler calls SetupProjection,
            // which does the switch.
            bool orthoState = !GetCamera().orthographic;

            Hub.Default.Publish(new SetOrthographicCamera() { IsOrtho = orthoState });                        
            viewerController.SetDirty(true);
        }

        void SetupProjection(bool ortho) {
            // Does nothing when the camera is already in the requested mode, so repeated messages
            // are harmless.
            if (this.GetCamera().orthographic != ortho) {
                this.GetCamera().orthographic = ortho;
                if (ortho) {

                    InfoPanel.ShowMessage("Orthographic mode: On", 2);

                    Ray ray = new Ray(Camera.main.transform.position,
                                      Camera.main.transform.forward);

                    // Depth of the model along the view: the distance from the camera to
                    // ModelMaths.ClosestPointOnLine for the view line (up to a point far along
                    // forward) and the bounds centre.
                    float distance = Vector3.Distance(
                        ModelMaths.ClosestPointOnLine(
                            GetCamera().transform.position,
                                                      ray.GetPoint(10000000f),
                            ModelMaths.GetBoundingBox(ViewerModel.Instance.CurrentModel).center),
                                                       GetCamera().transform.position);

                    // Height that the perspective frustum covers at that depth; at 20 units with a
                    // 60 degree field of view it is 2 * 20 * tan 30° ≈ 23.09, so the published
                    // ortho size is about 11.55. A zero depth gives zero height and nothing is
                    // published.
                    float viewheight = 2.0f * distance * Mathf.Tan(GetCamera().fieldOfView * 0.5f * Mathf.Deg2Rad);
                    if (viewheight > 0f) {

                        Hub.Default.Publish(new SetOrthoHeight() { Size = viewheight / 2f });
                    }

                    // The camera is pulled 10000 units back along its view, so the whole model
                    // lies in front of the orthographic camera, whose image size does not depend
                    // on its distance.
                    Ray backwardRay = new Ray(Camera.main.transform.position,
                                       -Camera.main.transform.forward);


                    GetCamera().transform.position = backwardRay.GetPoint(10000f);
                }
                else {

                    InfoPanel.ShowMessage("Orthographic mode: Off", 2);

                    //  fieldOfView in Camera is a vertical angle, and this app uses a default 60,
                    //  so considering 60 part of equilateral triangle, 
                    //  we can know the half base of the equilateral triangle from the height.
                    //  That means that we can get half width (distance) from center to edge of current view.
                    float distance = GetCamera().orthographicSize / Mathf.Tan(GetCamera().fieldOfView * 0.5f * Mathf.Deg2Rad);


                    // The camera is put back on the same view line, that distance in front of the
                    // point nearest the bounds centre; an ortho size of 11.55 at 60 degrees gives
                    // 11.55 / tan 30° ≈ 20 units.
                    Ray ray = new Ray(Camera.main.transform.position, Camera.main.transform.forward);
                    var closestPoint = ModelMaths.ClosestPointOnLine(GetCamera().transform.position, ray.GetPoint(10000000f),
                                               ModelMaths.GetBoundingBox(ViewerModel.Instance.CurrentModel).center);
                    Ray backwardRay = new Ray(closestPoint, -Camera.main.transform.forward);
                    GetCamera().transform.position = backwardRay.GetPoint(distance);
                }

                // Both branches moved the camera, so the native pose is refreshed.
                SaveCameraToNativePosition();
            }
        }
                
        /// <summary>
        /// Editor-only drawing: world axes 100 units long (x red, y green, z blue), the model
        /// bounds in yellow when they have a size, and the camera's own axes 10 units long.
        /// </summary>
        private void OnDrawGizmos() {
            Gizmos.color = Color.red;
            Gizmos.DrawLine(new Vector3(0, 0, 0), new Vector3(100, 0, 0));

            Gizmos.color = Color.green;
            Gizmos.DrawLine(new Vector3(0, 0, 0), new Vector3(0, 100, 0));

            Gizmos.color = Color.blue;
            Gizmos.DrawLine(new Vector3(0, 0, 0), new Vector3(0, 0, 100));

            Bounds bounds = ModelMaths.GetBoundingBox(ViewerModel.Instance.CurrentModel);

            if (bounds.size.magnitude > 0) {
                Gizmos.color = Color.yellow;                
                Gizmos.DrawWireCube(bounds.center, bounds.size);
                Gizmos.color = Color.magenta;
            }


            Gizmos.color = Color.blue;
            Vector3 forward = GetCamera().transform.forward;
            Gizmos.DrawLine(Camera.main.transform.position, Camera.main.transform.position + forward * 10f);

            Gizmos.color = Color.red;
            Vector3 right = GetCamera().transform.right;
            Gizmos.DrawLine(Camera.main.transform.position, Camera.main.transform.position + right * 10f);

            Gizmos.color = Color.green;
            Vector3 up = GetCamera().transform.up;
            Gizmos.DrawLine(Camera.main.transform.position, Camera.main.transform.position + up * 10f);
        }

        public void UpdateModel() {
            // With no model only the heading changes; the rest needs a model.
            if (ViewerModel.Instance.CurrentModel==null) {                
                HeadingText.text = "No Survey Loaded";
                return;
            }

            HeadingText.text = ViewerModel.Instance.CurrentMeta.Title;

            // Putting the model and every child on the Models layer is what lets the masked
            // raycasts in this class hit it.
            ViewerModel.Instance.CurrentModel.layer = LayerMask.NameToLayer(MODELS_LAYER);

            foreach (Transform t in ViewerModel.Instance.CurrentModel.GetComponentsInChildren<Transform>()) {
                t.gameObject.layer = ViewerModel.Instance.CurrentModel.layer;                              
            }

            ModelMaths.SubstituteClippingShader(ViewerModel.Instance.CurrentModel);

            // Captured before any CRS is applied, so ApplyCrs always starts from the loaded
            // transform.
            modelNativePosition = ViewerModel.Instance.CurrentModel.transform.position;
            modelNativeRotation = ViewerModel.Instance.CurrentModel.transform.rotation;
            modelNativeScale = ViewerModel.Instance.CurrentModel.transform.localScale;
            
            Crs crs = ViewerModel.Instance.CurrentCrs;
            if (null != crs) {                
                ApplyCrs(crs);
            }

            // Restores the saved view state for this survey instantly, then refreshes the UI.
            SetViewState(Persistence.Instance.Settings.GetViewState(ViewerModel.Instance.CurrentMeta));
            MainUI.UpdateUI();
        }

        public void ApplyCrs(Crs crs) {
            // The model is reset to its loaded transform before the CRS transform is applied, so
            // the result never depends on earlier CRSes.
            ViewerModel.Instance.CurrentModel.transform.position = modelNativePosition;            
            ViewerModel.Instance.CurrentModel.transform.localScale = modelNativeScale;
            ViewerModel.Instance.CurrentModel.transform.rotation = modelNativeRotation;
            crs.Transform(ViewerModel.Instance.CurrentModel.transform);
            
            // A zero native position means no camera pose has been saved yet, so the camera is
            // left where it is.
            if (cameraNativePosition == Vector3.zero) {               
                Debug.Log("Set default cam pos and direction");
            }
            else {
                // The saved native pose is converted back to Unity space after the model has been
                // re-transformed.
                GetCamera().transform.position = CrsConverter.NativeCrsToUnityPoint(cameraNativePosition);

                var cameraForwardDir = CrsConverter.NativeCrsToUnityDirection(cameraNativeForward);
                // Skipped when the converted direction is zero, since a zero vector gives no
                // direction to face.
                if (Vector3.zero != cameraForwardDir) {
                    GetCamera().transform.forward = cameraForwardDir;
                }
            }

            // Re-places the marker from the native rotation origin under the new transform.
            SetCentreOfRotation(rotationOrigin);

            SaveCameraToNativePosition();
        }

        void SaveCameraToNativePosition() {
            // Every camera move should be followed by this, or GetViewState and ApplyCrs would use
            // a stale pose.
            cameraNativePosition = CrsConverter.UnityToNativeCrsPoint(GetCamera().transform.position);
            cameraNativeForward = CrsConverter.UnityToNativeCrsDirection(GetCamera().transform.forward);
        }
       
        public void SetViewState(Chapter chapter) {
            // Animated change to a chapter's view, unlike the private overload, which jumps there
            // at once.
            this.SetCentreOfRotation(chapter.ViewState.CentreOfRotation);
            float curOrtho = GetCamera().orthographicSize;
            // Goes through the hub, so SetupProjection also repositions the camera for the new
            // projection before the tweens start.
            if (GetCamera().orthographic != chapter.ViewState.IsCameraOrthographic) {
                ToggleCameraProjection();
            }
            // Tweens the ortho size over 1 s; iTween calls SetCameraOrthographicSize by name on
            // each update with the tweened value, so renaming that method breaks the tween without
            // a compile error.
            iTween.ValueTo(gameObject,
                iTween.Hash(
                "from",
                curOrtho,
                "to",
                chapter.ViewState.OrthographicCameraSize,
                "time",
                1,
                "onupdatetarget",
                gameObject,
                "onupdate",
                "SetCameraOrthographicSize"));

            // A time of 0 in orthographic mode and 1 s in perspective.
            CameraRotateTo(chapter.ViewState.CameraRotation, chapter.ViewState.IsCameraOrthographic ? 0f : 1.0f);
            CameraMoveTo(chapter.ViewState.CameraPosition, chapter.ViewState.IsCameraOrthographic ? 0f : 1.0f);

            // Tweens the normal mix over 0.5 s through SetNormalMix, which is also called by name.
            iTween.ValueTo(gameObject,
                 iTween.Hash(
                 "from",
                 normalMix,
                 "to",
                 chapter.ViewState.NormalMix,
                 "time",
                 0.5f,
                 "onupdatetarget",
                 gameObject,
                 "onupdate",
                 "SetNormalMix"));         

            // The view now matches the chapter, so the dirty flag is cleared.
            viewerController.SetDirty(false);
       } 

        void SetViewState(ViewState viewState) {
            // Instant restore of a saved state, used by UpdateModel on load; values go straight to
            // the camera or through the hub, without tweens.
            SetCentreOfRotation(viewState.CentreOfRotation);           
            
            Hub.Default.Publish(new SetOrthoHeight() { Size = viewState.OrthographicCameraSize });

            // Sets the projection flag directly, without SetupProjection, so the camera is not
            // repositioned; the saved position below is used as it is.
            GetCamera().orthographic = viewState.IsCameraOrthographic;
            

            // for backwards compatibility
            if (viewState.CameraPosition.magnitude == 0 && viewState.CameraRotation.magnitude == 0) {
                // A state whose position and rotation are both zero has no camera pose, so the
                // front view of the current bounds is used instead.
                SetCameraView(CameraView.front);
            }
            else {
                GetCamera().transform.position = CrsConverter.NativeCrsToUnityPoint(viewState.CameraPosition);
                GetCamera().transform.forward = CrsConverter.NativeCrsToUnityDirection(viewState.CameraRotation);
                SaveCameraToNativePosition();
            }

            Hub.Default.Publish(new SetNormalMixMsg() { Mix = viewState.NormalMix });
          
            viewerController.SetDirty(false);
        }

        public ViewState GetViewState() {
            // Returns the cached native pose rather than reading the camera, so it is only current
            // if SaveCameraToNativePosition ran after the last move.
            return new ViewState {
                CentreOfRotation = rotationOrigin,
                OrthographicCameraSize = GetCamera().orthographicSize,
                IsCameraOrthographic = GetCamera().orthographic,
                CameraPosition = cameraNativePosition,
                CameraRotation = cameraNativeForward,
                NormalMix = normalMix
            };
        }
                
        // The tween of SetViewState(Chapter) sends its value alone.
        public void SetCameraOrthographicSize(float size) {
            SetCameraOrthographicSize(size, null);
        }

        public void SetCameraOrthographicSize(float size, string prefix) {
            // Shows the viewport-size message every time, including on each frame of a tween.
            this.GetCamera().orthographicSize = size;           
            this.ShowViewportHeightMessage(prefix);                       
        }

        public void SetNormalMix(float mix) {
            normalMix = mix;
            // Sets a global shader float, so it reaches every material that reads _NormalMix.
            Shader.SetGlobalFloat("_NormalMix", normalMix);
            // Math.Round rounds halves to even, so a mix of 0.125 shows as 12% and 0.35 as 35%.
            InfoPanel.ShowMessage("Normal mix " + Math.Round(normalMix * 100f) + "%", 1);
            viewerController.SetDirty(true);

        }

        void ShowAxisIndicator() {
            // Applies the remembered choice; print-screen mode bypasses it.
            axisIndicator.SetActive(showAxisIndicator);
        }

        public void OnClick() {
            // Called by ClickRoutine once the double-click window has passed with a single click.
            if (IsInputDisabled()) return;

            // The rotation centre is only moved when the click is not over UI and
            // BasePlaneController.IsAddPointKeyDown() is false.
            if ((!EventSystem.current.IsPointerOverGameObject())
                && !BasePlaneController.IsAddPointKeyDown()) {
                SetCentreOfRotationFromMousePosition();
            }            
        }

        public void OnDoubleClick() {
            // Called by ClickRoutine when a second click came within the window; it focuses on the
            // point under the first press.
            if (IsInputDisabled()) return;

            if (!EventSystem.current.IsPointerOverGameObject()) {
                FocusOnModelAtMousePosition();
            }            
        }

        private void DecideMouseCursor() {
            // Returns early while the enabler holds the cursor, so other code can keep its own
            // cursor.
            if (enabler.InhibitCursorChange) return;

            // A right-drag that has left its press point shows the rotate cursor.
            if (Input.GetMouseButton(RightMouseButton)
                && mousePositionDownRight != Input.mousePosition) {
                SetCursorType(CursorType.rotate);
            }
                                                                                                                    
            // While the translate button is held the cursor is only changed if the mouse moved
            // since last frame; otherwise, with the right button up or just released, the default
            // cursor comes back.
            if (IsMouseTranslateButton())
            {
                if (mousePositionDownMiddle != Input.mousePosition)
                {
                    SetCursorType(CursorType.drag);
                }
            }
            else
                if (!Input.GetMouseButton(RightMouseButton) || Input.GetMouseButtonUp(RightMouseButton))
            {
                SetCursorType(DefaultCursor);
            }

        }

        private bool IsMouseTranslateButton()
        {
            // The middle button pans, and so does the left button with Alt; Alt without a button
            // instead selects key rotation.
            return Input.GetMouseButton(MiddleMouseButton)
                || (Input.GetMouseButton(LeftMouseButton) 
                && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)));
        }

        void ApplySpaceNavigatorFlyingMode(ref Vector3 p)
        {
            try
            {                
                // Scale from controller units to world movement; the macOS player uses 0.5 instead
                // of 15.
                float slowFacter = 15.0f;

                if (Application.platform == RuntimePlatform.OSXPlayer)                
                    slowFacter = 0.5f;                                
             
                // Controller x and y move the camera along its own right and up.
                p += GetCamera().transform.right * SpaceNavigatorDriver.SpaceNavigator.Translation.x  * slowFacter;
                p += GetCamera().transform.up * SpaceNavigatorDriver.SpaceNavigator.Translation.y  * slowFacter;

                if (SpaceNavigatorDriver.SpaceNavigator.Translation.x > 0f || SpaceNavigatorDriver.SpaceNavigator.Translation.y > 0f || SpaceNavigatorDriver.SpaceNavigator.Translation.z > 0f)
                    viewerController.SetDirty(true);

                // In orthographic mode z changes the size, not the position: z = 0.4 gives -0.2
                // (-0.4 with Shift), so a size of 5 becomes 4.8 (4.6), never below MinOrthoSize.
                if (GetCamera().orthographic)
                {
                    float zoomDir = SpaceNavigatorDriver.SpaceNavigator.Translation.z * -0.5f;

                    if (Math.Abs(zoomDir) > 0.0001)
                    {
                        var newSize = GetCamera().orthographicSize;
                        if (IsSpeedupKeyDown())
                        {
                            zoomDir *= 2.0f;
                        }
                        newSize += zoomDir;

                        if (newSize < MinOrthoSize)
                        {
                            newSize = MinOrthoSize;

                        }
                        Hub.Default.Publish(new SetOrthoHeight() { Size = newSize });                      
                    }                   

                }
                else
                {
                    // In perspective z moves the camera along its forward.
                    p += GetCamera().transform.forward * SpaceNavigatorDriver.SpaceNavigator.Translation.z * slowFacter;
                }
                                
                // Yaw turns about world up and pitch about the camera's own right, in degrees
                // times slowFacter / 3 (5 by default, 0.5 / 3 on the macOS player).
                GetCamera().transform.Rotate(Vector3.up, SpaceNavigatorDriver.SpaceNavigator.Rotation.Yaw() * Mathf.Rad2Deg  * slowFacter / 3, Space.World);
                GetCamera().transform.Rotate(Vector3.right, SpaceNavigatorDriver.SpaceNavigator.Rotation.Pitch() * Mathf.Rad2Deg  * slowFacter / 3, Space.Self);

            }
            catch (Exception)
            {
            }


            // The camera was moved and rotated directly, so the native pose is refreshed after the
            // device input.
            SaveCameraToNativePosition();            
        }

        void ApplySpaceNavigatorModelMode(ref Vector3 p)
        {
            try
            {
                // Scale for this mapping; both platform branches use 3.
                float slowFacter = 3.0f;

                if (Application.platform == RuntimePlatform.OSXPlayer)                
                    slowFacter = 3f;                

                // Subtracted, so the view moves the opposite way from the flying mapping, as if
                // pushing the model.
                p -= GetCamera().transform.right * SpaceNavigatorDriver.SpaceNavigator.Translation.x * slowFacter;
                p -= GetCamera().transform.up * SpaceNavigatorDriver.SpaceNavigator.Translation.y * slowFacter;

                if (SpaceNavigatorDriver.SpaceNavigator.Translation.x > 0f || SpaceNavigatorDriver.SpaceNavigator.Translation.y > 0f || SpaceNavigatorDriver.SpaceNavigator.Translation.z > 0f)
                    viewerController.SetDirty(true);

                if (GetCamera().orthographic)
                {
                    // In orthographic mode z changes the size one to one, three times with Shift,
                    // clamped below at MinOrthoSize.
                    float zoomDir = SpaceNavigatorDriver.SpaceNavigator.Translation.z * 1.0f;

                    if (Math.Abs(zoomDir) > 0.0001)
                    {
                        var newSize = GetCamera().orthographicSize;
                        if (IsSpeedupKeyDown())
                        {
                            zoomDir *= 3.0f;
                        }
                        newSize += zoomDir;

                        if (newSize < MinOrthoSize)
                        {
                            newSize = MinOrthoSize;

                        }
                        Hub.Default.Publish(new SetOrthoHeight() { Size = newSize });                        
                    }
                }
                else
                    p -= GetCamera().transform.forward * SpaceNavigatorDriver.SpaceNavigator.Translation.z * slowFacter;

                // Radians to degrees times 5, so a pitch of 0.01 rad gives about 2.9 degrees; the
                // rotate methods turn around the centre of rotation and clamp at 10 degrees.
                float pitch = -SpaceNavigatorDriver.SpaceNavigator.Rotation.Pitch() * Mathf.Rad2Deg * 5f;
                float yaw = -SpaceNavigatorDriver.SpaceNavigator.Rotation.Yaw() * Mathf.Rad2Deg * 5f;

                RotateCameraVertical(pitch);
                RotateCameraHorizontal(yaw);                
                
            }
            catch (Exception)
            {
            }
        }


        private void SetCursorType(CursorType cursorType) {
            // The offsets are the cursor hotspot in texture pixels; the plane cursor uses a
            // different hotspot from the others.
            CursorMode mode = CursorMode.Auto;
            Vector2 offset = new Vector2(0, 0);
            
            switch (cursorType) {
                case CursorType.normal:
                    Cursor.SetCursor(null, offset, mode);
                    break;
                case CursorType.drag:                    
                    offset.x = 16;
                    offset.y = 16;
                    Cursor.SetCursor(cursorDrag, offset, mode);
                    break;
                case CursorType.rotate:                    
                    offset.x = 16;
                    offset.y = 16;
                    Cursor.SetCursor(cursorRotate, offset, mode);                                        
                    break;
                case CursorType.plane:                                        
                    offset.x = 16;
                    offset.y = 5;
                    Cursor.SetCursor(cursorPlane, offset, mode);
                    break;
            }
        }


        /// <summary>
        /// Click state shared by HandleClick and ClickRoutine: the click count, the time of the
        /// first click and the time summed since it.
        /// </summary>
        int clickCount;
        float firstClickTime;
        float currentTime;
        public float DoubleClickTime = 0.25f;
        public Text HeadingText;

        /// <summary>
        /// Filled in Start; see the rule there about registering keys.
        /// </summary>
        Dictionary<KeyCode, KeyboardKey> keyBoardKeys;
        
        

        public void HandleClick() {
            // The first click starts the coroutine; further clicks in the window only raise the
            // count.
            clickCount++;

            if (clickCount == 1) {
                firstClickTime = Time.time;
                currentTime = firstClickTime;
                StartCoroutine(ClickRoutine());
            }
        }
        
        IEnumerator ClickRoutine() {
            // With a 0.25 s window, clicks at 0 s and 0.1 s leave a count of 2 when the summed
            // time reaches 0.25 s, so OnDoubleClick runs; a single click runs OnClick. Resetting
            // the count to 0 ends the loop.
            while (clickCount != 0) {
                yield return new WaitForEndOfFrame();
                currentTime += Time.deltaTime;
                if (currentTime >= firstClickTime + DoubleClickTime) {
                    if (clickCount == 1) {
                        OnClick();
                    }
                    else {
                        OnDoubleClick();
                    }
                    clickCount = 0;
                }
            }
        }

        private Camera GetCamera() {
            // Camera.main is also used directly in places; both refer to the same camera.
            return Camera.main;
        }

        private void CameraSnapToAxis() {
            // Shift+X: snaps the view direction to the nearest axis and keeps the camera looking
            // at the same point.
            if (UnityEngine.Input.GetKeyDown(KeyCode.X)) {
                if((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))) {
                    Vector3 pos;
                    int layerMask = LayerMask.GetMask(new string[] { MODELS_LAYER });
                    RaycastHit hit;
                    // Cast before snapping, along the old forward, to find the surface point at
                    // the screen centre.
                    bool raycastSucceeded = Physics.Raycast(GetCamera().transform.position, GetCamera().transform.forward, out hit, Mathf.Infinity, layerMask);                                        

                    GetCamera().transform.eulerAngles = ModelMaths.SnapEulers(GetCamera().transform.eulerAngles);
                    Debug.Log("New snap: " + GetCamera().transform.forward);

                    if (raycastSucceeded) {
                        var direction = GetCamera().transform.forward;

                        var crossHairHitPoint = hit.point;

                        // The camera is placed that hit distance back from the hit point along the
                        // new forward; a point at 30 units ends up 30 units straight ahead after
                        // the snap.
                        pos = new Vector3(crossHairHitPoint.x - (hit.distance * direction.x), crossHairHitPoint.y - (hit.distance * direction.y), crossHairHitPoint.z - (hit.distance * direction.z));

                        GetCamera().transform.position = pos;												
                    } else
                    {
                        // With no hit, the rotation origin is used as the point to keep in view,
                        // at the camera's current distance from it.
                        var distance = Vector3.Distance(CrsConverter.NativeCrsToUnityPoint(rotationOrigin), GetCamera().transform.position);

                        var direction = GetCamera().transform.forward;

                        var rotationOriginHitPoint = CrsConverter.NativeCrsToUnityPoint(rotationOrigin);

                        pos = new Vector3(rotationOriginHitPoint.x - (distance * direction.x), rotationOriginHitPoint.y - (distance * direction.y), rotationOriginHitPoint.z - (distance * direction.z));

                        
                        InfoPanel.ShowMessage("Couldn't work out where you were looking, moved to look at rotation origin", 20);
                    }

                    GetCamera().transform.position = pos;

                    // Marks the view dirty and saves the snapped pose.
                    viewerController.SetDirty(true);


                    SaveCameraToNativePosition();
                }
            }
        }

        void HandleCameraViewKeys() {
            string message = "";
            // T top, Shift+T bottom; F front, Shift+F back; L left, Shift+L or R right.
            if (UnityEngine.Input.GetKeyDown(KeyCode.T) && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)) {
                SetCameraView(CameraView.top);
                message = "Top View";
            }
            if (UnityEngine.Input.GetKeyDown(KeyCode.T)) {
                if ( UnityEngine.Input.GetKey(KeyCode.LeftShift) ||
            UnityEngine.Input.GetKey(KeyCode.RightShift)) {
                    SetCameraView(CameraView.bottom);
                    message = "Bottom View";
                }
            }
            if (UnityEngine.Input.GetKeyDown(KeyCode.F) && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)) {
                SetCameraView(CameraView.front);
                message = "Front View";
            }
            if (UnityEngine.Input.GetKeyDown(KeyCode.F)) {
                if ( UnityEngine.Input.GetKey(KeyCode.LeftShift) ||
            UnityEngine.Input.GetKey(KeyCode.RightShift)) {
                    SetCameraView(CameraView.back);
                    message = "Back View";
                }
            }
            if (UnityEngine.Input.GetKeyDown(KeyCode.L) && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)) {
                SetCameraView(CameraView.left);
                message = "Left View";
            }
            if (UnityEngine.Input.GetKeyDown(KeyCode.L) && ( Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) || UnityEngine.Input.GetKeyDown(KeyCode.R)) {
                SetCameraView(CameraView.right);
                message = "Right View";
            }
      
            // The view name is shown here only in perspective; SetCameraView also puts it at the
            // front of the ortho viewport-size message.
            if (!String.IsNullOrEmpty(message))
            {
                if (GetCamera().orthographic == false)
                    InfoPanel.ShowMessage(message, 5);
            }
        }

        public void SetCameraView(CameraView cameraView) {
            // Places the camera outside the face of the bounding box that the chosen view looks
            // at, far enough back to fill the screen.
            var bounds = ModelMaths.GetBoundingBox(ViewerModel.Instance.CurrentModel);

            var centre = bounds.center;
            var viewPos = new Vector3();
            var viewRot = new Vector3();
            String message = "";
            switch (cameraView) {
                case CameraView.top:
                    viewPos.x = centre.x;
                    // Above the top face, looking straight down.
                    viewPos.y = centre.y + (bounds.size.y / 2) + GetCameraDistanceToFillScreen(cameraView);
                    viewPos.z = centre.z;

                    viewRot.x = 90f;
                    viewRot.y = -90f;
                    viewRot.z = 0f;

                    message = "Top View";
                    
                    break;

                case CameraView.bottom:
                    viewPos.x = centre.x;
                    viewPos.y = centre.y - (bounds.size.y / 2) - GetCameraDistanceToFillScreen(cameraView);
                    viewPos.z = centre.z;

                    viewRot.x = -90;
                    viewRot.y = -90;
                    viewRot.z = 0;
                    message = "Bottom View";
                    break;

                case CameraView.front:
                    // Beyond the +x face with yaw -90, so the camera looks along -x; back mirrors
                    // this from -x with yaw 90.
                    viewPos.x = centre.x + (bounds.size.x / 2) + GetCameraDistanceToFillScreen(cameraView);
                    viewPos.y = centre.y;
                    viewPos.z = centre.z;

                    viewRot.x = 0f;
                    viewRot.y = -90f;
                    viewRot.z = 0f;
                    message = "Front View";

                    break;

                case CameraView.back:
                    viewPos.x = centre.x - (bounds.size.x / 2) - GetCameraDistanceToFillScreen(cameraView);
                    viewPos.y = centre.y;
                    viewPos.z = centre.z;

                    viewRot.x = 0f;
                    viewRot.y = 90f;
                    viewRot.z = 0f;
                    message = "Back View";

                    break;

                case CameraView.left:
                    viewPos.x = centre.x;
                    viewPos.y = centre.y;
                    // Beyond the -z face with no rotation, looking along +z; right is beyond +z
                    // with yaw -180, looking along -z.
                    viewPos.z = centre.z - (bounds.size.z / 2) - GetCameraDistanceToFillScreen(cameraView);

                    viewRot.x = 0;
                    viewRot.y = 0;
                    viewRot.z = 0;
                    message = "Left View";

                    break;

                case CameraView.right:
                    viewPos.x = centre.x;
                    viewPos.y = centre.y;
                    viewPos.z = centre.z + (bounds.size.z / 2) + GetCameraDistanceToFillScreen(cameraView);

                    viewRot.x = 0f;
                    viewRot.y = -180f;
                    viewRot.z = 0f;
                    message = "Right View";

                    break;
            }

            // The ortho size is set even in perspective mode, so switching to orthographic later
            // frames the same view.
            Hub.Default.Publish(new SetOrthoHeight() { Size = GetOrthographicSizeToFillScreen(cameraView), Prefix = message});


            // The bounds centre becomes the centre of rotation before the 0.5 s rotate and move
            // tweens start.
            SetCentreOfRotation(CrsConverter.UnityToNativeCrsPoint(centre));
            CameraRotateTo(viewRot);
            CameraMoveTo(viewPos);
            viewerController.SetDirty(true);            
        }
        
        float GetOrthographicSizeToFillScreen(CameraView cameraView) {
            // dims.x and dims.y come from ModelMaths.GetMaxDimension for that view.
            var dims = ModelMaths.GetMaxDimension(ViewerModel.Instance.CurrentModel, cameraView);

            float height = 0;

            // When the model is wider than the screen's aspect, the width decides: dims (40, 10)
            // at 16:9 give 20 / 1.778 ≈ 11.25; otherwise half the height is used.
            if ((dims.x / dims.y) > GetCamera().aspect) {
                height = (dims.x / 2) / GetCamera().aspect;
            }
            else {
                height = (dims.y / 2);
            }


            // Rounded to one decimal, halves away from zero: 11.25 becomes 11.3.
            return (float)(Math.Round(height * 10, MidpointRounding.AwayFromZero) / 10);
        }

        float GetCameraDistanceToFillScreen(CameraView cameraView) {
            if (GetCamera().orthographic == true) {
                // In orthographic mode the distance does not change the image, so a fixed 10000
                // keeps the whole model in front of the camera.
                return 10000f;
            }
            else {
                var dims = ModelMaths.GetMaxDimension(ViewerModel.Instance.CurrentModel, cameraView);
                if ((dims.x / dims.y) > GetCamera().aspect) {
                    // Width-limited case uses 0.27 of dims.x and height-limited uses 0.4 of
                    // dims.y, over tan of half the field of view; dims.y = 10 at 60 degrees gives
                    // 4 / 0.577 ≈ 6.9.
                    return (dims.x * 0.27f) / Mathf.Tan(GetCamera().fieldOfView * 0.5f * Mathf.Deg2Rad);
                }
                else {
                    return (dims.y * 0.4f) / Mathf.Tan(GetCamera().fieldOfView * 0.5f * Mathf.Deg2Rad);
                }
            }
        }

        public void SetCentreOfRotationFromMousePosition() {
            // Uses the press position rather than the current mouse, since this runs after the
            // double-click window and the mouse may have moved.
            Ray ray = GetCamera().ScreenPointToRay(mousePositionDownLeft);
            int layerMask = 0;
            RaycastHit hit;

            if (!EventSystem.current.IsPointerOverGameObject()) {                
                layerMask = LayerMask.GetMask(new string[] { MODELS_LAYER});
                if (Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask)) {            
                    SetCentreOfRotation(CrsConverter.UnityToNativeCrsPoint(hit.point));
                    // Holding C while clicking also copies the hit point through viewerController.
                    if (UnityEngine.Input.GetKey(KeyCode.C)) {                        
                        viewerController.CopyPointToClipboard(hit.point);
                        InfoPanel.ShowMessage("Point copied to clipboard", 5);
                    }
                }

                // Marks the view dirty whether or not the ray hit the model.
                viewerController.SetDirty(true);
            } 
        }

        void SetRotationCentreScreenCentre() {
            Ray ray = GetCamera().ScreenPointToRay(new Vector3(Screen.width/2, Screen.height/2));
            int layerMask = 0;
            RaycastHit hit;
            
            layerMask = LayerMask.GetMask(new string[] { MODELS_LAYER});
            if (Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask)) {            
                SetCentreOfRotation(CrsConverter.UnityToNativeCrsPoint(hit.point));                
            }

        }
        
        public void FocusOnModelAtMousePosition() {
            // Zooms in on the model point under the press position; a miss does nothing.
            RaycastHit hit;                        
            Ray ray = GetCamera().ScreenPointToRay(mousePositionDownLeft);
                                    
            int layerMask = LayerMask.GetMask(new string[] { MODELS_LAYER });
            if (Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask)) {
                MoveCameraToCentreOn(hit.point, CameraDistanceWhenZoomingIn);
                viewerController.SetDirty(true);
            }
        }

        void MoveCameraToCentreOn(Vector3 lookTo, float distance) {
            // LerpUnclamped from the target towards the camera with t = distance / dist keeps the
            // camera on its line of sight: at 50 units with a distance of 10, t = 0.2 leaves it 10
            // units away, and a camera closer than 10 is pushed back out.
            var dist = Vector3.Distance(lookTo, GetCamera().transform.position);
            
            var lerpVal = distance / dist;
            var movingTo = Vector3.LerpUnclamped(lookTo, GetCamera().transform.position, lerpVal);
            // Input stays off until a tween's FinishedTweening callback clears it.
            InternalDisableInput = true;
            // In orthographic mode only the view direction changes, since moving closer would not
            // change the image.
            if (GetCamera().orthographic) {
                CameraLookTo(lookTo);
            }
            else {
                CameraMoveTo(movingTo);
                CameraLookTo(lookTo);
            }
        }
        
        private void CameraLookTo(Vector3 lookTo, float time = 0.5f) {
            InternalDisableInput = true;
            iTween.LookTo(GetCamera().gameObject, iTween.Hash("time", time, "looktarget", lookTo, "oncompletetarget", gameObject, "oncomplete", "FinishedTweening"));            
        }

        private void CameraRotateTo(Vector3 cameraRotation, float time = 0.5f) {            
            // Does not disable input itself, but its completion still calls FinishedTweening,
            // which enables input and saves the pose.
            iTween.RotateTo(GetCamera().gameObject, iTween.Hash("time", time, "rotation", cameraRotation, "oncompletetarget", gameObject, "oncomplete", "FinishedTweening"));            
        }

        private void CameraMoveTo(Vector3 moveTo, float time = 0.5f) {
            InternalDisableInput = true;
            iTween.MoveTo(GetCamera().gameObject, iTween.Hash("position", moveTo, "time", time, "oncompletetarget", gameObject, "oncomplete", "FinishedTweening"));            
        }

        private void FinishedTweening() {
            // Completion callback of the camera tweens, called by name; it enables input again and
            // stores the pose where the tween ended.
            InternalDisableInput = false;
            SaveCameraToNativePosition();
        }
        
        private void SetCentreOfRotation(Vector3 pos) {
            // Takes a native CRS point; the marker is placed at its Unity position and flashes
            // once.
            rotationOrigin = pos;
            rotationOriginMarker.transform.position = CrsConverter.NativeCrsToUnityPoint(rotationOrigin);
            FadeInOutRotationMarker();            
        }

        private void FadeInOutRotationMarker() {
            rotationOriginMarker.SetActive(true);
            // Fades to fully opaque over 0.3 s, then FadeOutRotationMarker and HideRotationMarker
            // run as chained callbacks, so the marker flashes and then hides.
            iTween.FadeTo(rotationOriginMarker, iTween.Hash("alpha", 1, "time", 0.3f,"oncompletetarget", gameObject, "oncomplete", "FadeOutRotationMarker"));            
        }

        private void FadeInRotationMarker() {
            rotationOriginMarker.SetActive(true);
            rotationMarkerShowing = true;
            // Used for right-drags; it stays visible until FadeOutRotationMarker runs on release.
            iTween.FadeTo(rotationOriginMarker, 1, 0.3f);
        }
        
        private void FadeOutRotationMarker() {
            iTween.FadeTo(rotationOriginMarker, iTween.Hash("alpha", 0, "time", 0.3f, "oncompletetarget", gameObject, "oncomplete", "HideRotationMarker"));
            // The flag is cleared at once, while the fade runs on and HideRotationMarker
            // deactivates the marker when it ends.
            rotationMarkerShowing = false;
        }

        private void HideRotationMarker() {
            rotationOriginMarker.SetActive(false);
        }

        /// <summary>
        /// Upper limit in degrees for a single rotation call, whatever the input speed.
        /// </summary>
        readonly float MaxRotationAngle = 10f;
        /// <param name="amount">negative amount rotates left, positive amount is clockwise.</param>

        public void RotateCameraHorizontal(float amount) {
            // Turns around world up through the rotation origin, clamped to ±10 degrees: 15
            // becomes 10 and -15 becomes -10.
            if (amount > 0) {
                GetCamera().transform.RotateAround(CrsConverter.NativeCrsToUnityPoint(rotationOrigin), Vector3.up, Math.Min(Math.Abs(amount), MaxRotationAngle));
            }
            else {
                GetCamera().transform.RotateAround(CrsConverter.NativeCrsToUnityPoint(rotationOrigin), Vector3.up, Math.Max(amount, -MaxRotationAngle));
            }

            // Only a real rotation saves the pose, so zero input costs nothing.
            if (amount != 0) {                
                SaveCameraToNativePosition();
            }
        }
        
        /// <param name="amount">negative amount rotates down, positive amount is up.</param>
        public void RotateCameraVertical(float amount)
        {
            // Turns around the camera's right axis in world space, through the rotation origin,
            // clamped the same way.
            if (amount > 0) {
                GetCamera().transform.RotateAround(CrsConverter.NativeCrsToUnityPoint(rotationOrigin), GetCamera().transform.TransformDirection(Vector3.right), Math.Min(amount, MaxRotationAngle));
            }
            else {   
                GetCamera().transform.RotateAround(CrsConverter.NativeCrsToUnityPoint(rotationOrigin), GetCamera().transform.TransformDirection(Vector3.right), Math.Max(amount, -MaxRotationAngle));
            }

            if (amount != 0) {                
                SaveCameraToNativePosition();
            }
        }
        
        void GetRotationInput() {            
            // Only with Alt held: W, Up or scroll up gives -1 and S, Down or scroll down gives +1
            // vertically, with S winning if both; A and D go left and right, with D winning.
            if (IsRotationKeyDown()) {
                float vert = 0;
                float horiz = 0;

                if (keyBoardKeys[KeyCode.W].CheckKey() || keyBoardKeys[KeyCode.UpArrow].CheckKey() || Input.GetAxis("Mouse ScrollWheel") > 0f) {
                    vert = -1f;
                }
                if (keyBoardKeys[KeyCode.S].CheckKey() || keyBoardKeys[KeyCode.DownArrow].CheckKey() || Input.GetAxis("Mouse ScrollWheel") < 0f) {
                    vert = 1f;
                }

                if (keyBoardKeys[KeyCode.A].CheckKey() || keyBoardKeys[KeyCode.LeftArrow].CheckKey()) {
                    horiz = -1f;
                }
                if (keyBoardKeys[KeyCode.D].CheckKey() || keyBoardKeys[KeyCode.RightArrow].CheckKey()) {
                    horiz = 1f;
                }

                // Scaled to degrees, fast with Shift; both are then clamped to MaxRotationAngle by
                // the rotate methods.
                if (IsSpeedupKeyDown()) {
                    vert *= RotationDegreesFast;
                    horiz *= RotationDegreesFast;
                }
                else {
                    vert *= RotationDegreesSlow;
                    horiz *= RotationDegreesSlow;
                }

                if (vert != 0 || horiz != 0) {
                    viewerController.SetDirty(true);
                }

                RotateCameraVertical(vert);                
                RotateCameraHorizontal(horiz);
            }
        }

        bool IsSpeedupKeyDown() {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        bool IsRotationKeyDown() {
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }

        void MouseTranslation(ref Vector3 p)
        {

            // Moves the camera opposite to the mouse's world-space motion between the last two
            // frames, so the point under the cursor follows it.
            if (IsMouseTranslateButton())
            {
                if (GetCamera().orthographic == true)
                {                                        
                    // In orthographic mode screen-to-world at depth 0 is enough, since the world
                    // step per pixel is the same at every depth.
                    Vector3 current = Camera.main.ScreenToWorldPoint(mousePositionAfterMovement);
                    Vector3 last = Camera.main.ScreenToWorldPoint(lastmousePosition);

                    Vector3 sway = current - last;
                    p -= sway;
                }
                else
                {
                    if (ViewerModel.Instance.CurrentModel != null)
                    {
                        // The pan depth is the distance to the surface under the cursor, or to the
                        // bounds centre on a miss; a nearer depth gives a smaller world step for
                        // the same pixels.
                        Vector3 CAM_CENTER = ModelMaths.GetBoundingBox(ViewerModel.Instance.CurrentModel).center;
                        float z = Vector3.Distance(GetCamera().transform.position, CAM_CENTER);
                        
                        int layerMask = LayerMask.GetMask(new string[] { MODELS_LAYER });
                        Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                        RaycastHit hit;

                        if (Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask))
                        {
                            z = Vector3.Distance(GetCamera().transform.position, hit.point);
                        }
                                               

                        Vector3 current = Camera.main.ScreenToWorldPoint(new Vector3(mousePositionAfterMovement.x, mousePositionAfterMovement.y, z));
                        Vector3 last = Camera.main.ScreenToWorldPoint(new Vector3(lastmousePosition.x, lastmousePosition.y, z));

                        Vector3 sway = current - last;
                        p -= sway;
                    }                                       
                }

                // Marked dirty only if the mouse actually moved.
                if (mouseMovement.magnitude > 0)
                    viewerController.SetDirty(true);

            }
        }

        /// <summary>
        /// Updated in LateUpdate: the mouse at the end of the last two frames, and their difference
        /// scaled by 0.01 per pixel.
        /// </summary>
        Vector2 lastmousePosition;
        Vector2 mousePositionAfterMovement;
        Vector2 mouseMovement;
        Vector2 maxmousemovement;

        /// <returns>The requested translation (movement).</returns>
        /// <param name="p_Velocity">The gross translation.</param>
        Vector3 GetTranslationInput(ref Vector3 p_Velocity)
        {
            // Without Alt: Down or Q move down, Up or E move up, Left or A move left and Right or
            // D move right, by the move increment, three times with Shift.
            if (!IsRotationKeyDown())
            {
                float move_inc = CameraMoveIncrement();

                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    move_inc = move_inc * 3f;
                }

                // Q is skipped while left Control is held, since Ctrl+Q cycles the frame rate.
                if ((keyBoardKeys[KeyCode.DownArrow].CheckKey())
                  || ( ( keyBoardKeys[KeyCode.Q].CheckKey() ) && !Input.GetKey(KeyCode.LeftControl)))
                {
                    p_Velocity -= GetCamera().transform.up * move_inc;
                    viewerController.SetDirty(true);
                }

                if (keyBoardKeys[KeyCode.UpArrow].CheckKey() || keyBoardKeys[KeyCode.E].CheckKey())
                {
                    p_Velocity += GetCamera().transform.up * move_inc;
                    viewerController.SetDirty(true);
                }

                if (keyBoardKeys[KeyCode.LeftArrow].CheckKey() || keyBoardKeys[KeyCode.A].CheckKey())
                {
                    p_Velocity -= GetCamera().transform.right * move_inc;
                    viewerController.SetDirty(true);
                }

                if (keyBoardKeys[KeyCode.RightArrow].CheckKey() || keyBoardKeys[KeyCode.D].CheckKey())
                {
                    p_Velocity += GetCamera().transform.right * move_inc;
                    viewerController.SetDirty(true);
                }
            }
            
            return p_Velocity;
        }

        void ShowViewportHeightMessage(string prefix)
        {
            String message;

            // Width is size * 2 * aspect and height is size * 2, converted from the CRS unit to
            // the display unit; a size of 5 at aspect 1.5 gives 15 x 10. Feet and inches are
            // formatted through CrsConverter only when the CRS unit is defined.
            if (Persistence.Instance.Settings.DisplayUnits == LengthUnit.footInches &&
                ViewerModel.Instance.CurrentCrs.Unit != LengthUnit.undefined)
            {


                message = string.Format("Viewport size: {0:N2}{2} x {1:N2}{2}",
                    CrsConverter.FloatFeetToFeetInchesString((CrsConverter.ConvertUnit(ViewerModel.Instance.CurrentCrs.Unit, Persistence.Instance.Settings.DisplayUnits, GetCamera().orthographicSize * 2 * GetCamera().aspect))),
                    CrsConverter.FloatFeetToFeetInchesString((CrsConverter.ConvertUnit(ViewerModel.Instance.CurrentCrs.Unit, Persistence.Instance.Settings.DisplayUnits, GetCamera().orthographicSize * 2f))),
                    CrsConverter.LengthUnitToString(Persistence.Instance.Settings.DisplayUnits));
            }
            else
            {
                message = string.Format("Viewport Size: {0:N2}{2} x {1:N2}{2}",
                    CrsConverter.ConvertUnit(ViewerModel.Instance.CurrentCrs.Unit, Persistence.Instance.Settings.DisplayUnits, GetCamera().orthographicSize * 2 * GetCamera().aspect),
                    CrsConverter.ConvertUnit(ViewerModel.Instance.CurrentCrs.Unit, Persistence.Instance.Settings.DisplayUnits, GetCamera().orthographicSize * 2f),
                    CrsConverter.LengthUnitToString(Persistence.Instance.Settings.DisplayUnits));
            }

            // With a prefix such as a view name the message reads "prefix: Viewport size ...",
            // shown for 25 seconds.
            if (String.IsNullOrEmpty(prefix))
            {
                InfoPanel.ShowMessage(message, 25);
            }
            else
            {
                InfoPanel.ShowMessage(prefix + ":  " + message, 25);
            }           
        }
        /// <summary> 
        /// How far towards or away from model we should move.</summary>
        /// <returns>An increment in metres.</returns>
        float CameraMoveIncrement() {
            float ret;
            // A tenth of a reference distance: the ortho size in orthographic mode, else the
            // distance to the surface under the cursor, else the distance to the bounds centre; a
            // surface hit at 50 units gives 5.
            if (GetCamera().orthographic) {
                ret = GetCamera().orthographicSize;                
            }
            else {
                int layerMask = LayerMask.GetMask(new string[] { MODELS_LAYER});
                Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                RaycastHit hit;
                if (Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask)) {
                    ret = hit.distance;
                }
                else {
                    var difference = (GetCamera().transform.position - ModelMaths.GetBoundingBox(ViewerModel.Instance.CurrentModel).center);
                    ret = difference.magnitude;
                }
            }
            return ret / 10;
        }

        void GetZoomInput(ref Vector3 p_Velocity) {
            if (!IsRotationKeyDown()) {
				// W or scroll up in the window shrinks the size by a tenth (a half with Shift): 10
				// becomes 9, or 5, clamped below at MinOrthoSize.
				if (GetCamera().orthographic) {
					if (keyBoardKeys[KeyCode.W].CheckKey()
                        || (Input.GetAxis("Mouse ScrollWheel") > 0.0f && IsMouseInScreen()) ) //forward
                    {

						float zoomDir = GetCamera().orthographicSize / 10.0f;
						float newSize = GetCamera().orthographicSize;

						if (IsSpeedupKeyDown()) {
							zoomDir *= 5.0f;
						}
						newSize -= zoomDir;
						// The world point under the cursor is read before the size changes; after
						// the new size takes effect, adding its offset from the new point under
						// the cursor keeps the scrolled-on point fixed.
						Vector3 pos = Camera.main.ScreenToWorldPoint(Input.mousePosition);

                        Hub.Default.Publish(new SetOrthoHeight() { Size = Math.Max(newSize, MinOrthoSize) });
						viewerController.SetDirty(true);

						if (Input.GetAxis("Mouse ScrollWheel") > 0.0f && IsMouseInScreen()) {
							Vector3 diff = pos - Camera.main.ScreenToWorldPoint(Input.mousePosition);
							p_Velocity += diff;
						}
					}
					// S or scroll down grows the size by a tenth (a half with Shift): 10 becomes
					// 11, or 15.
					if (keyBoardKeys[KeyCode.S].CheckKey() || (Input.GetAxis("Mouse ScrollWheel") < 0.0f && IsMouseInScreen())) { //backwards
						float zoomDir = GetCamera().orthographicSize / 10.0f;
						if (IsSpeedupKeyDown()) {
							zoomDir *= 5.0f;
						}

						Vector3 pos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
                        Hub.Default.Publish(new SetOrthoHeight() { Size = GetCamera().orthographicSize + zoomDir });

						viewerController.SetDirty(true);
						if (Input.GetAxis("Mouse ScrollWheel") < 0.0f && IsMouseInScreen()) {
							Vector3 diff = pos - Camera.main.ScreenToWorldPoint(Input.mousePosition);
							p_Velocity += diff;
						}
					}
				}
                else {
                    // Kept so Shift can speed up only the zoom added below and leave the earlier
                    // pan and key moves unchanged.
                    Vector3 translation = p_Velocity;
                    // W moves along the camera's forward; the scroll wheel moves along the ray
                    // through the cursor, so scrolling zooms towards what is under it.
                    if (keyBoardKeys[KeyCode.W].CheckKey()) {
                        p_Velocity += GetCamera().transform.forward * CameraMoveIncrement();
                        viewerController.SetDirty(true);
                    } else if ((Input.GetAxis("Mouse ScrollWheel") > 0.0f) && IsMouseInScreen()) {
                        Ray ray = GetCamera().ScreenPointToRay(Input.mousePosition);
                        p_Velocity += ray.direction * CameraMoveIncrement();
                        viewerController.SetDirty(true);
                    }
                    
                    // S or scroll down moves back by the same kind of step.
                    if (keyBoardKeys[KeyCode.S].CheckKey()) {
                        p_Velocity -= GetCamera().transform.forward * CameraMoveIncrement();
                        viewerController.SetDirty(true);
                    } else if ((Input.GetAxis("Mouse ScrollWheel") < 0.0f) && IsMouseInScreen()) {
                        Ray ray = GetCamera().ScreenPointToRay(Input.mousePosition);
                        p_Velocity -= ray.direction * CameraMoveIncrement();
                        viewerController.SetDirty(true);
                    }
                                    
                    if (IsSpeedupKeyDown()) {
                        // Only the zoom goes faster; the translation before it has its own speed.
                        p_Velocity = translation + (p_Velocity - translation) * ZoomSpeedFast;
                    }
                }
            }            
        }
        
       void ZoomOrthoCamera(Vector3 zoomTowards, float amount) {
            float multiplier = (1.0f / GetCamera().orthographicSize * amount);

            transform.position += (zoomTowards - transform.position)
                * multiplier;

            GetCamera().orthographicSize -= amount;

            Hub.Default.Publish(new SetOrthoHeight() { Size = Mathf.Clamp(GetCamera().orthographicSize, MinOrthoSize, MaxOrthoSize) });
        }

        readonly int MaxOrthoSize = 10000;

        bool IsMouseInScreen() {
            // The strict bounds exclude the edge pixels; scroll zoom is ignored while the cursor
            // is outside the window.
            Vector3 mp = Input.mousePosition;
            return mp.x < Screen.width && mp.x > 0 && mp.y < Screen.height && mp.y > 0;
        }
    }
