/*
 * Provides a Unity panel for creating and editing annotations and their shapes on a loaded survey
 * model. Edits go into the annotation controller's list and are sent to the server or to a file
 * only when asked. Update detects clicks on the "Models" layer, and HandleClick uses them either
 * to move the selected annotation or to add points to the selected shape. UI callbacks write
 * straight into the selected Annotation or AnnotationShape and then redraw through
 * UpdateShapeObjects. currentAnnotation, currentShape, changesMade and shouldUpdate are shared by
 * all handlers, and PopulateUI clears shouldUpdate while it fills the fields so the text setters
 * ignore those writes. Show(true) must run before clicks are handled, because it creates the
 * surface cursor and sets isActive.
 */
using Assets.SurveyViewer.Model;
using Newtonsoft.Json;
using PubSub;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Enabler;

public class AnnotationShapeEditor :  MonoBehaviour
{
    // UI Elements
    public GameObject PanelAnnotationEditor;
    public GameObject PanelAdvancedShapeOptions;  
    /// <summary>
    /// Created from the "SurfacePointer" resource in Show(true) and destroyed on hide or model
    /// unload, so it is null whenever the editor is closed.
    /// </summary>
    private GameObject SurfaceCursor;
    public ViewerController viewerController;
    public Button ButtonSetAnnotationPosition;
    public Dropdown DropdownAnnotations;
    public InputField InputAnnotationLabel;
    public InputField InputAnnotationHover;
    public InputField InputAnnotationHtml;
    public InputField InputAnnotationUrl;
    
    public Dropdown DropdownShapes;
    public Toggle ToggleIsClosed;
    public Toggle ToggleIsFilled;
    public InputField InputLineThickness;
    public InputField InputHoverDistance;
    public InputField InputSegmentLength;
    public Toggle ToggleFitToSurface;
    public Toggle ToggleOnlyShowShapesBeingEdited;
    public InputField InputMaxExtraTriangles;
    public InputField InputProjectionDistance;
    public Text ButtonEditShapeText;
    public EnterTextUI EnterTextUI;
    public Button ButtonAdvanced;
    public Button ButtonSync;
    public Button ButtonLoad;
    /// <summary>
    /// Cleared by PopulateUI while it writes into the fields; the text setters and
    /// UpdateShapeObjects do nothing while it is false, so filling a field from code is not treated
    /// as a user edit.
    /// </summary>
    private bool shouldUpdate = true;
    public ColorPicker picker;
    public GameObject PanelShapeColour;
    public GameObject PanelLabelColour;
    public GameObject PanelTextColour;
    public Image ImageBusy;
    public Image imagePadlock;
    public Image imageItemLocked;
    /// <summary>
    /// Annotations removed this session, each flagged ToDelete; they are sent with the live list in
    /// SyncWithServer and cleared after a successful sync, a file load, a model load or a model
    /// unload.
    /// </summary>
    List<Annotation> DeletedAnnotations = new List<Annotation>();
    public Button buttonLock;
    public Button buttonUnlock;
    public Button buttonDelete;
    public Button buttonAddShape;
    public Button buttonDeleteShape;
    public Button buttonDeleteLastPoint;
    public Button buttonEditShape;
    public Button buttonUpload;
    public Button buttonSave;
    public Button buttonLoad;


    /// <summary>
    /// The selection that every setter edits; PopulateShapesDropdown keeps currentShape pointing
    /// into currentAnnotation.Shapes, or sets it to null when that list is empty.
    /// </summary>
    private Annotation currentAnnotation = null;
    private AnnotationShape currentShape = null;
    /// <summary>
    /// When true, the next click that hits the model moves currentAnnotation there and switches
    /// this mode off again.
    /// </summary>
    private bool ModeSetAnnotationPosition = false;
    /// <summary>
    /// Set only by Show; Update and both model load/unload handlers do nothing while it is false.
    /// </summary>
    private bool isActive = false;
    /// <summary>
    /// Set by each edit and cleared after a sync, a successful file load or Show(true);
    /// ChangeAnnotationLock refuses to run while it is true.
    /// </summary>
    private bool changesMade = false;
    /// <summary>
    /// Screen position at the last left-button press made outside UI; a release counts as a click
    /// only at exactly this position, so dragging to move the camera adds no points.
    /// </summary>
    private Vector3 mousePositionDown;
    /// <summary>
    /// Whether the pointer was inside the editor panel on the previous frame, used to detect the
    /// frames where it enters or leaves.
    /// </summary>
    private bool mouseIsInDialog = false;
    /// <summary>
    /// Handed to the text-entry panel; LoadFile adds OnLoadFile as a listener and OnLoadFile
    /// removes all listeners, so each request is handled once.
    /// </summary>
    public StringEvent OnLoadFileOk;
    /// <summary>
    /// When true, clicks on the model append points to currentShape; toggled by
    /// ToggleShapeAddPoints.
    /// </summary>
    private bool enableAddPoints = false;

    /// <summary>
    /// Subscribes to hub messages: logout closes the editor, unloading a model while open clears
    /// the UI, and a later successful load reopens it with Show(true).
    /// </summary>
    void Start()
    {
        currentAnnotation = null;
        currentShape = null;
        PubSub.Hub.Default.Subscribe<Assets.SurveyViewer.Model.OnLogout>(this, (msg) => Show(false));
        PubSub.Hub.Default.Subscribe<Assets.SurveyViewer.Model.LoadOrUnloadModel>(this, (msg) =>
        {
            // Only the unloading message is handled here; isActive stays true, so the following
            // loaded message can call Show(true) again.
            if (isActive && !msg.IsLoading)
            {
                picker.gameObject.SetActive(false);
                Destroy(SurfaceCursor);
                SurfaceCursor = null;
                // Returns the viewer to its ready state, because the panel may have switched it to
                // dialog mode.
                viewerController.enabler.EnableAction(Thing.Ready);
                UnLinkAnnotationClickEvents();
                DropdownAnnotations.ClearOptions();
                EnableAnnotationUi(false);
                EnableShapeUi(false);
                DeletedAnnotations.Clear();
                DropdownShapes.ClearOptions();
                // A fresh AnnotationShape resets the shape fields to that type's default values.
                UpdateShapeUi(new AnnotationShape());
                buttonDelete.enabled = false;
                buttonUpload.enabled = false;
                buttonSave.enabled = false;
                buttonLoad.enabled = false;
            }
        });

        PubSub.Hub.Default.Subscribe<Assets.SurveyViewer.Model.ModelHasBeenLoadedOrUnloaded>(this, (msg) =>
        {
            if (isActive && msg.HasLoaded)
            {
                Show(true);
            }
        }
    );

    }


    // Update is called once per frame
    void Update()
    {
        // Runs only while the editor is open; both click detection and the panel hover tracking
        // below depend on it.
        if (isActive)
        {
            if (Input.GetMouseButtonDown(0))
            {
                if (!EventSystem.current.IsPointerOverGameObject())
                {
                    mousePositionDown = Input.mousePosition;
                }
            }

            if (Input.GetMouseButtonUp(0))
            {
                // A click is a press and release at the same pixel with neither over UI; moving
                // even one pixel in between cancels it.
                if (!EventSystem.current.IsPointerOverGameObject() && mousePositionDown == Input.mousePosition)
                {
                    HandleClick();
                }
            }


            // The panel's bottom-left (corners[0]) and top-right (corners[2]) corners form the
            // rectangle tested against the screen mouse position.
            Vector3[] corners = new Vector3[4];
            PanelAnnotationEditor.GetComponent<RectTransform>().GetWorldCorners(corners);

            var rect = new Rect(corners[0], corners[2] - corners[0]);
            // These flags are true only on the frame of a transition: for frames inside, inside,
            // outside, Dialog is enabled on the first, nothing happens on the second and Ready is
            // enabled on the third.
            bool mouseWasInDialog = mouseIsInDialog && !rect.Contains(Input.mousePosition);
            bool mouseIsInsideDialog = !mouseIsInDialog && rect.Contains(Input.mousePosition);
            mouseIsInDialog = rect.Contains(Input.mousePosition);
            if (mouseWasInDialog)
            {
                viewerController.enabler.EnableAction(Thing.Ready);
            }
            else if (mouseIsInsideDialog)
            {
                viewerController.enabler.EnableAction(Thing.Dialog);
            }
        }
    }

    
    /// <summary>
    /// Sends the live annotations plus the deleted ones in a single request, replaces the
    /// controller's list with the server's reply and rebuilds the panel from it.
    /// </summary>
    public async void SyncWithServer()
    {
        try
        {
            SetPanelBusy(true);
            List<Annotation> AnnoList = new List<Annotation>();
            AnnoList.AddRange(viewerController.annotationController.annotations);
            AnnoList.AddRange(DeletedAnnotations);

            List<Annotation> updatedAnnoList = await ApiClient.Instance.UpdateAnnotations(ViewerModel.Instance.CurrentSurvey.SurveyId, AnnoList);
            // The deleted list is cleared only after the call returns; if it throws, the deletions
            // stay queued and are sent with the next sync.
            DeletedAnnotations.Clear();
            if (currentAnnotation != null)
            {
                // The reply holds new objects, so the selection is found again by matching label
                // and position; if nothing matches, it becomes null and Show picks the first
                // annotation instead.
                currentAnnotation = updatedAnnoList.Find((Annotation a) => { return a.ButtonText == currentAnnotation.ButtonText && a.Position == currentAnnotation.Position; });
            }
            
            viewerController.annotationController.LoadAnnotations(updatedAnnoList);
            Show(true);
            InfoPanel.ShowMessage("Annotations Synced", 10);
            changesMade = false;
        }
        catch (SurveyServerException e)
        {
            PubSub.Hub.Default.Publish(new TextMessage
            {
                From = "Error updating annotations: ",
                Text = ApiUtils.ReportError(e),
                TextMessageType = TextMessageType.Error
            });
        }
        catch (Exception e)
        {
            PubSub.Hub.Default.Publish(new TextMessage
            {
                From = "Error updating annotations: ",
                Text = e.Message,
                TextMessageType = TextMessageType.Error
            });
        }
        // Reached after success and after either handled error, so the busy indicator is always
        // removed.
        SetPanelBusy(false);
    }

    /// <summary>
    /// Asks for a file path through the text-entry panel, starting from the desktop folder; the
    /// entered path arrives in OnLoadFile.
    /// </summary>
    public void LoadFile()
    {
        OnLoadFileOk.AddListener(OnLoadFile);
        this.EnterTextUI.ShowPanel("Enter path and name of file", Environment.GetFolderPath(Environment.SpecialFolder.Desktop),  OnLoadFileOk);
    }

    public void OnLoadFile(string filePath)
    {
        // Listeners are removed first, so repeated LoadFile calls do not stack up handlers.
        OnLoadFileOk.RemoveAllListeners();

        try
        {
            if (File.Exists(filePath))
            {
                // State is reset only when the controller reports success; a false return leaves
                // the deleted list and changesMade untouched and shows no message here.
                if (viewerController.annotationController.LoadAnnotationsFile(filePath))
                {
                    DeletedAnnotations.Clear();
                    Show(true);
                    changesMade = false;
                }
            }
            else
            {
                PubSub.Hub.Default.Publish(new TextMessage
                {
                    From = "Error Loading File",
                    Text = "File not found",
                    TextMessageType = TextMessageType.Error
                });
            }
        }
        catch (Exception e)
        {
            PubSub.Hub.Default.Publish(new TextMessage
            {
                From = "Error Loading File",
                Text = "Error loading file - is it a properly formatted json list of annotations ? \n\n" + e.Message,
                TextMessageType = TextMessageType.Error
            });
        }
    }

    
    /// <summary>
    /// Save the annotations to a file, give it the current model name as the file name so that it will load up again when needed
    /// </summary>
    public void SaveAnnotations()
    {
        try
        {
            // The file is named after the controller's ModelId; for ModelId "abc" it becomes
            // "abc.annotations" in the persistent data folder.
            var filepath = Path.Combine(Application.persistentDataPath, viewerController.annotationController.ModelId) + ".annotations";
            var content = JsonConvert.SerializeObject(viewerController.annotationController.annotations);
            // The same JSON is also written under a fixed name on the desktop; this write happens
            // first, so if it throws, the persistent copy is not written either.
            File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "currentmodel.annotations"), content);
            File.WriteAllText(filepath, content);
        }
        catch (Exception e)
        {
            PopupMessageUI.ShowMessage("Error", "Error saving file: " + e.Message, TextMessageType.None);
        }
    }
    


    /// <summary>
    /// Casts a ray from the camera through the mouse against the "Models" layer only; moving the
    /// annotation takes priority over adding points.
    /// </summary>
    private void HandleClick()
    {

        Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
        if (!EventSystem.current.IsPointerOverGameObject())
        {
            int mask = LayerMask.GetMask("Models");
            RaycastHit hit;
            if (Physics.Raycast(ray, out hit, float.MaxValue, mask))
            {
                // move the current annotation to the point
                if (ModeSetAnnotationPosition)
                {
                    if (currentAnnotation != null)
                    {
                        currentAnnotation.Position = CrsConverter.UnityToNativeCrsPoint(hit.point);
                        changesMade = true;
                        Debug.Log("annposclisck");
                    }
                   
                    // Reached only when the ray hits the model, so a click that misses leaves the
                    // position mode on; a hit switches it off even if no annotation is selected.
                    ToggleSetAnnotationPosition();
                }
                else if (enableAddPoints && currentShape != null) 
                {
                    // add the shape point
                    if (currentShape.Points.Count == 0)
                    {
                         // The first point records the direction from the hit point toward the
                         // camera, converted to native CRS, as the shape's projection direction;
                         // later points leave it unchanged.
                         currentShape.ProjectionDirection = CrsConverter.UnityToNativeCrsDirection(Vector3.Normalize(Camera.main.transform.position - hit.point));
                     } 
                    currentShape.Points.Add(CrsConverter.UnityToNativeCrsPoint(hit.point));

                    changesMade = true;
                    Debug.Log("pointsadd");

                    // Points are stored in native CRS, and the annotation's shapes are redrawn
                    // straight away so the new point appears.
                    UpdateShapeObjects(currentAnnotation);
                }
            }
        }
    }

    public void ToggleAnnotationEditor()
    {
        Show(!PanelAnnotationEditor.activeSelf);
    }

    public void CloseAdvanced()
    {
        PanelAdvancedShapeOptions.SetActive(false);
    }
    public void ShowAdvanced()
    {
        // Toggles the panel, so a second call closes it again, the same as CloseAdvanced.
        PanelAdvancedShapeOptions.SetActive(!PanelAdvancedShapeOptions.activeSelf);
    }
    /// <summary>
    /// Switches point-adding mode and the button caption; SetupSurfaceCursor needs SurfaceCursor,
    /// which exists only while the editor is open.
    /// </summary>
    public void ToggleShapeAddPoints()
    {
        // toggle adding shape points
        enableAddPoints = !enableAddPoints;
        if(enableAddPoints)
        {
            ButtonEditShapeText.text = "Stop Editing";
        }
        else
        {
            ButtonEditShapeText.text = "Edit Shape";
        }
        SetupSurfaceCursor();
    }
    /// <summary>
    ///  if active then start being able to edit and create annotations and shapes
    /// </summary>
    public void Show(bool show)
    {
        if (show)
        {
            PanelAnnotationEditor.SetActive(true);
            PopulateAnnotationsDropdown();
            PopulateShapesDropdown();
            // The cursor is created once per open cycle and reused if it already exists; it stays
            // hidden until a placement mode turns it on.
            if (SurfaceCursor == null)
            {
                SurfaceCursor = Instantiate(Resources.Load("SurfacePointer")) as GameObject;
                SurfaceCursor.SetActive(false);
            }
            isActive = show;
            PopulateUI();
            UpdateShapeObjects(currentAnnotation);
            // Opening the editor starts with no pending changes, whatever the population steps
            // above may have set.
            changesMade = false;
            
            // Shape editing is allowed only when the selection has at least one shape and is not
            // locked.
            EnableShapeUi(currentAnnotation != null && currentAnnotation.Shapes.Count > 0 && !currentAnnotation.IsLocked);

            buttonDelete.enabled = true;
            buttonUpload.enabled = true;
            buttonSave.enabled = true;
            buttonLoad.enabled = true;
        }
        else
        {
            // Closing destroys the cursor and removes click listeners from the annotation objects,
            // so clicking an annotation no longer selects it.
            isActive = show;
            picker.gameObject.SetActive(false);
            PanelAnnotationEditor.SetActive(false);
            Destroy(SurfaceCursor);
            SurfaceCursor = null;
            viewerController.enabler.EnableAction(Thing.Ready);
            UnLinkAnnotationClickEvents();
        }
    }
    /// <summary>
    /// Enables or disables the annotation fields; the colour swatches are switched through their
    /// EventTrigger components when they have one.
    /// </summary>
    private void EnableAnnotationUi(bool enable)
    {
        UiUtils.EnableButton(ButtonSetAnnotationPosition, enable);
        InputAnnotationLabel.enabled = enable;
        InputAnnotationHover.enabled = enable;
        InputAnnotationHtml.enabled = enable;
        InputAnnotationUrl.enabled = enable;
        var trigger = PanelTextColour.GetComponent<EventTrigger>();
        if (trigger != null)
        {
            trigger.enabled = enable;
        }
        trigger = PanelLabelColour.GetComponent<EventTrigger>();
        if (trigger != null)
        {
            trigger.enabled = enable;
        }

    }
    /// <summary>
    /// Does the same for the shape controls and buttons; buttonAddShape and buttonDeleteShape are
    /// left to PopulateUI, which sets them by lock state.
    /// </summary>
    private void EnableShapeUi(bool enable)
    {
        Debug.Log("EnableShapeUi " + enable);
        DropdownShapes.enabled = enable;
        ToggleIsClosed.enabled = enable;
        ToggleIsFilled.enabled = enable;

        var trigger = PanelShapeColour.GetComponent<EventTrigger>();
        if (trigger != null)
        {
            trigger.enabled = enable;
        }
        InputLineThickness.enabled = enable;
        InputHoverDistance.enabled = enable;
        InputProjectionDistance.enabled = enable;
        InputSegmentLength.enabled = enable;
        ToggleFitToSurface.enabled = enable;
        InputMaxExtraTriangles.enabled = enable;
        UiUtils.EnableButton(ButtonAdvanced, enable);
        UiUtils.EnableButton(buttonEditShape, enable);
        UiUtils.EnableButton(buttonDeleteLastPoint, enable);
    }
    /// <summary>
    /// Creates a new annotation, adds it to the controller with its game object and makes it the
    /// selection with the annotation fields enabled.
    /// </summary>
    public void AddAnnotation()
    {
        // The previous selection's shape objects are destroyed, so its drawn shapes disappear from
        // view.
        RemoveShapes(currentAnnotation);

        currentAnnotation = new Annotation();
        // The label is the list count plus one: with three annotations the new one is labelled
        // "4".
        currentAnnotation.ButtonText = (viewerController.annotationController.annotations.Count + 1).ToString();
        // Uses the first CRS of the current metadata, so that list must have at least one entry.
        currentAnnotation.NativeCrsId = ViewerModel.Instance.CurrentMeta.CRSs[0].CrsId;
        viewerController.annotationController.annotations.Add(currentAnnotation);
        viewerController.annotationController.AddAnnotationGameObject(currentAnnotation);

        viewerController.annotationController.ReloadAnnotationObjects();
        LinkAnnotationClickEvents();
        PopulateAnnotationsDropdown();
        PopulateUI();
        EnableAnnotationUi(true);
        // A new annotation has no shapes, so the shape controls start disabled.
        EnableShapeUi(false);

        changesMade = true;
        AnnotationObject annotationObject = currentAnnotation.gameObject.GetComponent<AnnotationObject>();
        // Clearing before adding leaves exactly one OnAnnotationClicked listener on the new
        // object.
        annotationObject.OnClickEvent.RemoveAllListeners();
        annotationObject.OnClickEvent.AddListener(OnAnnotationClicked);
    }

    /// <summary>
    /// Annotations without a game object are skipped; the others get exactly one
    /// OnAnnotationClicked listener each, however often this runs.
    /// </summary>
    private void LinkAnnotationClickEvents()
    {
        foreach (Annotation annotation in viewerController.annotationController.annotations)
        {
            if (annotation.gameObject != null)
            {
                AnnotationObject annotationObject = annotation.gameObject.GetComponent<AnnotationObject>();
                annotationObject.OnClickEvent.RemoveAllListeners();
                annotationObject.OnClickEvent.AddListener(OnAnnotationClicked);
            }
        }
    }

    /// <summary>
    /// Any exception is ignored, so Show(false) and the unload handler still carry out the
    /// remaining steps.
    /// </summary>
    private void UnLinkAnnotationClickEvents()
    {
        try
        {
            foreach (Annotation annotation in viewerController.annotationController.annotations)
            {
                if (annotation.gameObject == null)
                {
                    continue;
                }
                AnnotationObject annotationObject = annotation.gameObject.GetComponent<AnnotationObject>();
                annotationObject.OnClickEvent.RemoveAllListeners();
            }
        }
        catch {

        }
    }

    /// <summary>
    /// The new shape has no points yet; points come from clicks while Edit Shape is active.
    /// PopulateShapesDropdown selects it because it matches currentShape.
    /// </summary>
    public void AddShape()
    {
        if (currentAnnotation != null)
        {
            EnableShapeUi(true);
            currentShape = new AnnotationShape();
            currentAnnotation.Shapes.Add(currentShape);
            PopulateShapesDropdown();
            UpdateShapeUi(currentShape);
            changesMade = true;
        }
    }
    /// <summary>
    /// Destroys the shape's object and removes it, then selects the first remaining shape; with
    /// none left, the shape controls are disabled.
    /// </summary>
    public void DeleteShape()
    {
        if (currentShape != null && currentAnnotation != null)
        {
            Destroy(currentShape.gameObject);
            currentAnnotation.Shapes.Remove(currentShape);
            currentShape = null;
            if (currentAnnotation.Shapes.Count > 0)
            {
                currentShape = currentAnnotation.Shapes[0];
            }
            else
            {
                EnableShapeUi(false);
            }
            changesMade = true;
            PopulateShapesDropdown();
        }
    }
    /// <summary>
    /// Removes the most recently added point; a shape with no points is left as it is. The
    /// projection direction set by the first point is kept.
    /// </summary>
    public void DeletePoint()
    {
        if (currentShape != null && currentAnnotation != null )
        {
            if (currentShape.Points.Count > 0)
            {
                currentShape.Points.RemoveAt(currentShape.Points.Count - 1);
                UpdateShapeObjects(currentAnnotation);
                changesMade = true;
            }
        }
    }

    /// <summary>
    /// Destroys the annotation's label and shape objects and moves it into DeletedAnnotations with
    /// ToDelete set, so the next sync can tell the server; the selection then moves to the first
    /// remaining annotation.
    /// </summary>
    public void DeleteAnnotation()
    {
        
        if (currentAnnotation != null)
        {
            foreach (AnnotationShape shape in currentAnnotation.Shapes)
            {
                if (shape.gameObject != null)
                {
                    Destroy(shape.gameObject);
                }
            }
            Destroy(currentAnnotation.gameObject);

            currentAnnotation.ToDelete = true;
            DeletedAnnotations.Add(currentAnnotation);

            viewerController.annotationController.annotations.Remove(currentAnnotation);
            currentAnnotation = null;
            if (viewerController.annotationController.annotations.Count > 0)
            {
                currentAnnotation = viewerController.annotationController.annotations[0];
            }

            if (currentAnnotation == null || currentAnnotation.Shapes.Count == 0)
            {
                EnableShapeUi(false);
            }
            else
            {
                EnableShapeUi(true);
            }
            if (currentAnnotation == null)
            {
                EnableAnnotationUi(false);
            }
            else
            {
                EnableAnnotationUi(true);
            }
            viewerController.annotationController.ReloadAnnotationObjects();
            PopulateAnnotationsDropdown();
            LinkAnnotationClickEvents();
            changesMade = true;
        }
        // When nothing was selected on entry this is the only step, and it disables the annotation
        // fields.
        EnableAnnotationUi(currentAnnotation != null);
    }

    /// <summary>
    /// Copies the selection into the fields with shouldUpdate off, so the change callbacks these
    /// writes trigger do not write back or mark changes.
    /// </summary>
    private void PopulateUI()
    {
        shouldUpdate = false;
        if (currentShape != null)
        {
            UpdateShapeUi(currentShape);
        }
        else
        {
            UpdateShapeUi(new AnnotationShape());
        }

        if (currentAnnotation != null)
        {
            InputAnnotationLabel.text = currentAnnotation.ButtonText;
            InputAnnotationHover.text = currentAnnotation.HoverLabel;
            InputAnnotationHtml.text = currentAnnotation.Html;

            var swatch = PanelTextColour.GetComponent<Image>();
            if(swatch != null)
            {
                var col = Color.black;
                // Colours are stored as hex without '#'; for "FF0000FF" the swatch becomes opaque
                // red, and an empty or unreadable value falls back to black here and to white for
                // the label colour below.
                if(ColorUtility.TryParseHtmlString("#" + currentAnnotation.ForegroundColour, out Color parsedColour ))
                {
                    col = parsedColour;
                }
                swatch.color = col;
            }

            swatch = PanelLabelColour.GetComponent<Image>();
            if (swatch != null)
            {
                var col = Color.white;
                if (ColorUtility.TryParseHtmlString("#" + currentAnnotation.BackgroundColour, out Color parsedColour))
                {
                    col = parsedColour;
                }
                swatch.color = col;
            }

            // Lock and unlock buttons appear only for users with the locking permission; for such
            // users, exactly one of them shows, depending on the current state.
            buttonLock.gameObject.SetActive(!currentAnnotation.IsLocked && ViewerModel.Instance.CurrentUser.HasPermission(User.PermissionsAllowLockingUnLocking));
            buttonUnlock.gameObject.SetActive(currentAnnotation.IsLocked && ViewerModel.Instance.CurrentUser.HasPermission(User.PermissionsAllowLockingUnLocking));
            imagePadlock.gameObject.SetActive(currentAnnotation.IsLocked);

            // set up the ui
            UiUtils.EnableButton(buttonDelete, !currentAnnotation.IsLocked);

            // A locked annotation disables its fields, delete and shape buttons until it is
            // unlocked.
            EnableAnnotationUi(!currentAnnotation.IsLocked);

            UiUtils.EnableButton(buttonAddShape, !currentAnnotation.IsLocked);
            UiUtils.EnableButton(buttonDeleteShape, !currentAnnotation.IsLocked);
            if (currentShape != null)
            {
                Debug.Log("EnableShapeUi(!currentAnnotation.IsLocked);" +  (!currentAnnotation.IsLocked));
                EnableShapeUi(!currentAnnotation.IsLocked);
            }
        }
        else
        {
            EnableAnnotationUi(false);
        }
        // With no shape selected, the shape controls stay disabled regardless of lock state.
        if (currentShape == null)
        {
            EnableShapeUi(false);
        }
        shouldUpdate = true;
    }

    /// <summary>
    /// Numbers are written with ToString under the current culture, which matches the culture
    /// float.TryParse uses when the setters read them back.
    /// </summary>
    private void UpdateShapeUi(AnnotationShape shape)
    {
        ToggleIsClosed.isOn = shape.IsClosed;
        ToggleIsFilled.isOn = shape.IsFilled;
        var swatch = PanelShapeColour.GetComponent<Image>();
        if (swatch != null)
        {
            swatch.color = shape.Colour;
        }
        
        InputLineThickness.text = shape.LineThickness.ToString();
        InputHoverDistance.text = shape.HoverDistance.ToString();
        InputProjectionDistance.text = shape.ProjectionDistance.ToString();
        InputSegmentLength.text = shape.SegmentLength.ToString();
        ToggleFitToSurface.isOn = shape.FitToSurface;
        InputMaxExtraTriangles.text = shape.MaxExtraTriangles.ToString();
        
    }
    /// <summary>
    /// Rebuilds the annotation list, showing a padlock icon on locked items, and keeps the
    /// selection either by reference or, for saved annotations with a positive AnnotationId, by id
    /// when the objects have been reloaded.
    /// </summary>
    public void PopulateAnnotationsDropdown()
    {
        bool foundCurrentAnnotation = false;
        DropdownAnnotations.ClearOptions();
        for (int i = 0; i < viewerController.annotationController.annotations.Count; i++)
        {
            Dropdown.OptionData option = new Dropdown.OptionData(viewerController.annotationController.annotations[i].ButtonText, viewerController.annotationController.annotations[i].IsLocked ? imageItemLocked.sprite : null);
            DropdownAnnotations.options.Add(option);
            if (viewerController.annotationController.annotations[i] == currentAnnotation || currentAnnotation?.AnnotationId > 0 && viewerController.annotationController.annotations[i].AnnotationId == currentAnnotation.AnnotationId)
            {
                DropdownAnnotations.value = i;
                DropdownAnnotations.RefreshShownValue();
                foundCurrentAnnotation = true;

                // A matching annotation is also loaded into the shape list and fields through
                // OnAnnotationChanged.
                OnAnnotationChanged(i);
            }
        }
        // With no match, the first annotation is selected but OnAnnotationChanged is not called,
        // so the fields are not refreshed here.
        if (!foundCurrentAnnotation && viewerController.annotationController.annotations.Count > 0)
        {
            currentAnnotation = viewerController.annotationController.annotations[0];
            DropdownAnnotations.value = 0;
            DropdownAnnotations.RefreshShownValue();
        }
        else if (viewerController.annotationController.annotations.Count == 0)
        {
            // An empty list clears both selections and the label and hover text.
            currentAnnotation = null;
            currentShape = null;
            InputAnnotationLabel.text = "";
            InputAnnotationHover.text = "";
        }
    }
    /// <summary>
    /// Clears queued deletions; without a current survey it disables the controls, otherwise it
    /// rebuilds the panel only if the editor is open.
    /// </summary>
    public void OnModelLoaded()
    {
        DeletedAnnotations.Clear();
        if (ViewerModel.Instance.CurrentSurvey == null)
        {
            EnableAnnotationUi(false);
            EnableShapeUi(false);
        }
        else
        {
            if (isActive)
            {
                Show(true);
            }
        }
    }
    /// <summary>
    /// Finds the clicked annotation by reference and selects it as if it were picked in the
    /// dropdown; an annotation not in the list is ignored.
    /// </summary>
    public void OnAnnotationClicked(Annotation annotation)
    {
        for (int i = 0; i < viewerController.annotationController.annotations.Count; i++)
        {
            if (viewerController.annotationController.annotations[i] == annotation)
            {
                DropdownAnnotations.value = i;
                DropdownAnnotations.RefreshShownValue();
                OnAnnotationChanged(i);
                break;
            }
        }
    }
    /// <summary>
    /// The index must be valid in the controller's list; currentShape is replaced by
    /// PopulateShapesDropdown when it does not belong to the new annotation.
    /// </summary>
    public void OnAnnotationChanged(int index)
    {
        currentAnnotation = viewerController.annotationController.annotations[index];
        PopulateShapesDropdown();
        PopulateUI();
        UpdateShapeObjects(currentAnnotation);
    }

    /// <summary>
    /// Destroys the drawn shape objects but keeps the shape data, so they can be drawn again later.
    /// </summary>
    private void RemoveShapes(Annotation annotation)
    {
        if (annotation != null)
        {
            foreach (AnnotationShape shape in annotation.Shapes)
            {
                if (shape.gameObject != null)
                {
                    Destroy(shape.gameObject);
                }
            }
        }
    }
    /// <summary>
    /// Options are labelled by position ("0", "1", ...); with no annotation selected the list is
    /// emptied and currentShape is left as it was.
    /// </summary>
    public void PopulateShapesDropdown()
    {
        bool foundShape = false;
        DropdownShapes.ClearOptions();
        if (currentAnnotation != null)
        {
            for (int i = 0; i < currentAnnotation.Shapes.Count; i++)
            {
                Dropdown.OptionData option = new Dropdown.OptionData(i.ToString());
                DropdownShapes.options.Add(option);
                if (currentAnnotation.Shapes[i] == currentShape)
                {
                    DropdownShapes.value = i;
                    DropdownShapes.RefreshShownValue();
                    foundShape = true;
                }
            }
            if (!foundShape && currentAnnotation.Shapes.Count > 0)
            {
                DropdownShapes.value = 0;
                currentShape = currentAnnotation.Shapes[0];
                DropdownShapes.RefreshShownValue();
            }
            else if (currentAnnotation.Shapes.Count == 0)
            {
                currentShape = null;
            }
        }
    }
    /// <summary>
    /// Requires a selected annotation, and index must be within its Shapes list.
    /// </summary>
    public void OnShapeChanged(int index)
    {
        currentShape = currentAnnotation.Shapes[index];
        PopulateUI();
        UpdateShapeObjects(currentAnnotation);
    }
    /// <summary>
    /// Does nothing while shouldUpdate is off; with only-edited mode on, all shapes are hidden
    /// first so that DrawShapes leaves only this annotation's shapes visible.
    /// </summary>
    private void UpdateShapeObjects(Annotation annotation)
    {
        if (shouldUpdate)
        {
            if (onlyShowShapesBeingEdited)
            {
                viewerController.annotationController.ShowAnnotationShapes(false);
            }
            // Click listeners are reattached on each redraw, so newly created annotation objects
            // stay selectable.
            LinkAnnotationClickEvents();
            if (annotation != null)
            {
                if (annotation.gameObject != null)
                {
                    AnnotationObject annotationObject = annotation.gameObject.GetComponent<AnnotationObject>();
                    if (annotationObject != null)
                    {
                        annotationObject.DrawShapes();
                    }
                }
            }
        }
    }
    /// <summary>
    /// Ignored while PopulateUI fills the field; otherwise it rebuilds the dropdown so the new
    /// label shows and pushes the annotation to its game object.
    /// </summary>
    public void SetAnnotationLabel(string label)
    {
        if (currentAnnotation != null && shouldUpdate)
        {
            currentAnnotation.ButtonText = label;
            PopulateAnnotationsDropdown();
            currentAnnotation.gameObject.GetComponent<AnnotationObject>().SetAnnotation(currentAnnotation);
            changesMade = true;
        }
    }
    public void SetAnnotationHover(string Hover)
    {
        if (currentAnnotation != null && shouldUpdate)
        {
            currentAnnotation.HoverLabel = Hover;
            currentAnnotation.gameObject.GetComponent<AnnotationObject>().SetAnnotation(currentAnnotation);
            changesMade = true;
        }
    }
    public void SetAnnotationHtml(string html)
    {
        if (currentAnnotation != null && shouldUpdate)
        {
            currentAnnotation.Html = html;
            currentAnnotation.gameObject.GetComponent<AnnotationObject>().SetAnnotation(currentAnnotation);
            changesMade = true;
        }
    }
    public void SetAnnotationUrl(string url)
    {
        if (currentAnnotation != null && shouldUpdate)
        {
            currentAnnotation.Url = url;
            currentAnnotation.gameObject.GetComponent<AnnotationObject>().SetAnnotation(currentAnnotation);
            changesMade = true;
        }
    }

    /// <summary>
    /// Text that does not parse is ignored and the old value kept; "2.5" sets 2.5 where the culture
    /// uses a decimal point, while "abc" changes nothing.
    /// </summary>
    public void SetLineThickness(string t)
    {
        if (currentShape != null && shouldUpdate)
        {
            if (float.TryParse(t, out float pt))
            {
                currentShape.LineThickness = pt;
                UpdateShapeObjects(currentAnnotation);
                changesMade = true;
            }
        }
    }
    /// <summary>
    /// When true, only the selected annotation's shapes are drawn; UpdateShapeObjects reads it on
    /// each redraw.
    /// </summary>
    private bool onlyShowShapesBeingEdited = false;
    /// <summary>
    /// Turning it off shows every annotation's shapes; turning it on hides them all and redraws
    /// only the selection's.
    /// </summary>
    public void SetOnlyShowShapesBeingEdited(bool onlyshow)
    {
        onlyShowShapesBeingEdited = onlyshow;
        viewerController.annotationController.ShowAnnotationShapes(!onlyShowShapesBeingEdited);
        if (onlyshow && currentAnnotation != null)
        {
            AnnotationObject annotationObject = currentAnnotation.gameObject.GetComponent<AnnotationObject>();
            if (annotationObject != null)
            {
                annotationObject.DrawShapes();
            }
        }

    }
    /// <summary>
    /// Runs regardless of shouldUpdate, so changesMade is set even then, though UpdateShapeObjects
    /// still skips the redraw while it is off.
    /// </summary>
    public void SetIsClosed(bool isClosed)
    {
        if (currentShape != null )
        {
            currentShape.IsClosed = isClosed;
            UpdateShapeObjects(currentAnnotation);
            changesMade = true;
        }
    }
    public void SetIsFilled(bool isFilled)
    {
        if (currentShape != null)
        {
            currentShape.IsFilled = isFilled;
            UpdateShapeObjects(currentAnnotation);
            changesMade = true;
        }
    }
    public void SetFitToSurface(bool fit)
    {
        if (currentShape != null)
        {
            currentShape.FitToSurface = fit;
            UpdateShapeObjects(currentAnnotation);
            changesMade = true;
        }
    }
    public void SetHoverDistance(string d)
    {
        if (currentShape != null && shouldUpdate)
        {
            if (float.TryParse(d, out float pt))
            {
                currentShape.HoverDistance = pt;
                UpdateShapeObjects(currentAnnotation);
                changesMade = true;
            }
        }
    }

    public void SetSegmentLength(string d)
    {
        if (currentShape != null && shouldUpdate)
        {
            if (float.TryParse(d, out float pt))
            {
                currentShape.SegmentLength = pt;
                UpdateShapeObjects(currentAnnotation);
                changesMade = true;
                Debug.Log("Setsegmentleng");
            }
        }
    }
    public void SetProjectionDistance(string d)
    {
        if (currentShape != null && shouldUpdate)
        {
            if (float.TryParse(d, out float pt))
            {
                currentShape.ProjectionDistance = pt;
                UpdateShapeObjects(currentAnnotation);
                changesMade = true;
                Debug.Log("Setprojdist");
            }
        }
    }


    /// <summary>
    /// Parsed as an integer, so "2.5" is rejected and the previous value kept.
    /// </summary>
    public void SetMaxExtraTriangles(string d)
    {
        if (currentShape != null && shouldUpdate)
        {
            if (int.TryParse(d, out int pt))
            {
                currentShape.MaxExtraTriangles = pt;
                UpdateShapeObjects(currentAnnotation);
                changesMade = true;
                Debug.Log("Setmax");
            }
        }
    }
    /// <summary>
    /// set surface cursor active while adding points or setting the annotation position
    /// </summary>
    private void SetupSurfaceCursor()
    {
        // Visible while either placement mode is on; SurfaceCursor must exist, which holds only
        // while the editor is open.
        SurfaceCursor.SetActive(enableAddPoints || ModeSetAnnotationPosition);
    }

    /// <summary>
    /// Flipped by the position button and by HandleClick after a successful move.
    /// </summary>
    public void ToggleSetAnnotationPosition()
    {
        ModeSetAnnotationPosition = !ModeSetAnnotationPosition;
        SetupSurfaceCursor();
        
    }
    /// <summary>
    /// Outlines in red the model triangle under the mouse, visible in the scene view for one frame.
    /// </summary>
    private void DebugHighlightTriangle()
    {
        int mask = LayerMask.GetMask("Models");
        RaycastHit hit;
        if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit, float.MaxValue, mask))
        {
            MeshCollider meshCollider = hit.collider as MeshCollider;
            if (meshCollider == null || meshCollider.sharedMesh == null)
            {
                return;
            }
            Mesh mesh = meshCollider.sharedMesh;
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            // Each triangle takes three entries in the index array: for triangleIndex 5 the vertex
            // indices come from triangles[15], [16] and [17]; the vertices are then moved from
            // mesh space to world space.
            Vector3 p0 = vertices[triangles[hit.triangleIndex * 3 + 0]];
            Vector3 p1 = vertices[triangles[hit.triangleIndex * 3 + 1]];
            Vector3 p2 = vertices[triangles[hit.triangleIndex * 3 + 2]];
            Transform hitTransform = hit.collider.transform;
            p0 = hitTransform.TransformPoint(p0);
            p1 = hitTransform.TransformPoint(p1);
            p2 = hitTransform.TransformPoint(p2);
            Debug.DrawLine(p0, p1, Color.red);
            Debug.DrawLine(p1, p2, Color.red);
            Debug.DrawLine(p2, p0, Color.red);
        }
    }

    /// <summary>
    /// Opens the picker seeded with the text colour; removing old listeners first sends changes
    /// only to this target.
    /// </summary>
    public void SetAnnotationForegroundColour()
    {
        if (currentAnnotation != null)
        {
            var col = Color.black;
            if (ColorUtility.TryParseHtmlString("#" + currentAnnotation.ForegroundColour, out Color parsedColour))
            {
                col = parsedColour;
            }
            picker.onColourChanged.RemoveAllListeners();
            picker.CurrentColor = col;
            picker.gameObject.SetActive(true);
            // The handler reads the currentAnnotation field on each change, so if the selection
            // changes while the picker is open, later picks apply to the new selection; the colour
            // is stored as RGBA hex without '#'.
            picker.onColourChanged.AddListener(delegate (Color colour)
            {
                currentAnnotation.ForegroundColour = ColorUtility.ToHtmlStringRGBA(picker.CurrentColor);
                changesMade = true;
                Debug.Log("Setannfore");
                currentAnnotation.gameObject.GetComponent<AnnotationObject>().SetAnnotation(currentAnnotation);
                var swatch = PanelTextColour.GetComponent<Image>();
                if (swatch != null)
                {
                    swatch.color = picker.CurrentColor;
                }
            });
        }
    }
    /// <summary>
    /// Same flow for the label background colour; an unreadable stored value seeds the picker with
    /// black here.
    /// </summary>
    public void SetAnnotationBackgroundColour()
    {
        if (currentAnnotation != null)
        {
            var col = Color.black;
            if (ColorUtility.TryParseHtmlString("#" + currentAnnotation.BackgroundColour, out Color parsedColour))
            {
                col = parsedColour;
            }
            picker.onColourChanged.RemoveAllListeners();
            picker.CurrentColor = col;
            picker.gameObject.SetActive(true);
            picker.onColourChanged.AddListener(delegate (Color colour)
            {
                currentAnnotation.BackgroundColour = ColorUtility.ToHtmlStringRGBA(picker.CurrentColor);
               
                changesMade = true;
                Debug.Log("Setanback");
                currentAnnotation.gameObject.GetComponent<AnnotationObject>().SetAnnotation(currentAnnotation);
                var swatch = PanelLabelColour.GetComponent<Image>();
                if (swatch != null)
                {
                    swatch.color = picker.CurrentColor;
                }
            });
        }
    }
    /// <summary>
    /// Shape colours are held as Color values, so no parsing is needed; each pick redraws the
    /// shapes through UpdateShapeObjects.
    /// </summary>
    public void SetShapeColour()
    {
        if (currentShape != null)
        {
            var col = Color.black;
            col = currentShape.Colour;
            picker.onColourChanged.RemoveAllListeners();
            picker.CurrentColor = col;
            picker.gameObject.SetActive(true);
            picker.onColourChanged.AddListener(delegate (Color colour)
            {
                currentShape.Colour = picker.CurrentColor;
  
                changesMade = true;
                Debug.Log("Setshapecol");
                UpdateShapeObjects(currentAnnotation);
                var swatch = PanelShapeColour.GetComponent<Image>();
                if (swatch != null)
                {
                    swatch.color = picker.CurrentColor;
                }
            });
        }
    }


    /// <summary>
    /// Shows the busy image and disables editing; when busy ends, the fields are re-enabled by
    /// selection and shape count alone.
    /// </summary>
    public void SetPanelBusy(bool busy)
    {
        ImageBusy.gameObject.SetActive(busy);
        EnableAnnotationUi(currentAnnotation != null && !busy);
        EnableShapeUi(currentAnnotation != null && currentAnnotation.Shapes.Count > 0 && !busy);
        UiUtils.EnableButton(buttonLock, !busy);
        UiUtils.EnableButton(buttonUnlock, !busy);
    }
    
    /// <summary>
    /// Keeps the panel busy around the server call, then rebuilds the dropdown so the padlock icon
    /// and fields follow the new lock state.
    /// </summary>
    public async void OnLock()
    {
        SetPanelBusy(true);
        await ChangeAnnotationLock(true);
        SetPanelBusy(false);
        PopulateAnnotationsDropdown();
    }
    public async void OnUnlock()
    {
        SetPanelBusy(true);
        await ChangeAnnotationLock(false);
        SetPanelBusy(false);
        PopulateAnnotationsDropdown();
    }

    /// <summary>
    /// Refuses while unsynced changes exist; the local IsLocked flag changes only after the server
    /// call returns, and failures are published as error messages with the flag left as it was.
    /// </summary>
    private async Task ChangeAnnotationLock(bool IsLocked)
    {
        if (changesMade)
        {
            if (IsLocked)
            {
                InfoPanel.ShowMessage("Upload changes first before locking", 10);
            }
            else
            {
                InfoPanel.ShowMessage("Upload changes first before unlocking", 10);
            }
            return;
        }
        try
        {
            if (currentAnnotation != null)
            {
                await ApiClient.Instance.ChangeAnnotationLock(currentAnnotation, ViewerModel.Instance.CurrentSurvey, IsLocked);
                currentAnnotation.IsLocked = IsLocked;
            }   
        }
        catch (SurveyServerException e)
        {
            PubSub.Hub.Default.Publish(new TextMessage
            {
                From = "Error Unlocking Annotation",
                Text = ApiUtils.ReportError(e),
                TextMessageType = TextMessageType.Error
            });
        }
        catch (Exception e)
        {
            PubSub.Hub.Default.Publish(new TextMessage
            {
                From = "Error Unlocking Annotation",
                Text = e.Message,
                TextMessageType = TextMessageType.Error
            });

        }
    }
}
