/*
 * The scene, built in code as Unity would load it from the scene file: the main camera, the viewer
 * object with its controllers, the rotation-origin marker, the axis indicator and the UI canvas with
 * its panels, connected to each other as the scene connects them. UiFactory makes each panel's own
 * controls; dialogs start hidden, each on its own panel object.
 */
using Assets.SurveyViewer.Server;
using Assets.SurveyViewer.View;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

public static class Scene
{
    /// <summary>
    /// Set at the start of Build; Dialog, HeldPanel and Toolbar place their panels under it.
    /// </summary>
    static Transform canvas;
    /// <summary>
    /// Shared so that Drag can hand every draggable panel the viewer's Enabler; it is set before
    /// the first dialog is made.
    /// </summary>
    static Enabler enabler;

    public static void Build()
    {
        // Prefabs come first: the annotation prefab is loaded by name further down.
        Prefabs.Register();
        // The MainCamera tag is what Camera.main looks up.
        var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        // Ten units back from the origin and one up, looking along +z toward it.
        camera.transform.position = new Vector3(0f, 1f, -10f);
        // A null parent leaves the 0.1-unit marker at the scene root.
        var marker = Prefabs.Shape(null, "RotationOriginMarker", false);
        marker.transform.localScale = Vector3.one * 0.1f;
        var axes = new GameObject("AxisIndicator").AddComponent<AxesIndicator>();
        axes.myCamera = camera;

        // Inactive until every reference is set: ViewerView's Awake needs its PowerController.
        var viewer = new GameObject("Viewer");
        // Made inactive before the first component is added, so none of them wakes until the last
        // line of Build.
        viewer.SetActive(false);
        var vc = viewer.AddComponent<ViewerController>();
        var view = viewer.AddComponent<ViewerView>();
        enabler = viewer.AddComponent<Enabler>();
        var planes = viewer.AddComponent<PlaneController>();
        var annotations = viewer.AddComponent<AnnotationController>();
        var cache = viewer.AddComponent<AssetCache>();
        // These two are given no references here.
        viewer.AddComponent<WebsocketMessageHandler>();
        viewer.AddComponent<GlobalErrorHandler>();
        var power = viewer.AddComponent<PowerController>();
        var popupMenu = viewer.AddComponent<PopupMenuController>();
        var plot = viewer.AddComponent<Plot3dPoly>();
        var exit = viewer.AddComponent<Exit>();

        var ui = UiFactory.NewCanvas();
        canvas = ui.transform;
        // It is the first child of the canvas, so the panels made after it draw over the
        // annotation markers.
        var annotationParent = new GameObject("Annotations", typeof(RectTransform)).transform;
        annotationParent.SetParent(canvas, false);
        // Bottom centre, 400 by 50.
        Place(UiFactory.Panel<InfoPanel>(canvas, "PanelInfo"), 0.5f, 0f, 400f, 50f);
        var title = UiFactory.Panel<GetVersion>(canvas, "PanelTitle");
        Place(title, 0.5f, 1f, 400f, 80f);
        var heading = UiFactory.Control<Text>(title.transform, "HeadingText");
        // Inside the title's bottom centre, raised 10; the local and remote bundle panels are
        // given this same Text as their heading.
        Place(heading, 0.5f, 0f, 380f, 30f).anchoredPosition = new Vector2(0f, 10f);
        var main = UiFactory.Panel<MainUI>(canvas, "PanelMain");
        // No width is given, so main keeps the size UiFactory gave it, with its top right corner
        // on the canvas's top right.
        Place(main, 1f, 1f);
        main.PanelTitle = title.gameObject;
        main.AxisIndicator = axes.gameObject;

        var display = Toolbar<PanelDisplayUI>("PanelDisplay", true);
        // The toggle's bool is dropped; the handler is given the toggle itself.
        display.ToggleOrthographicCamera.onValueChanged.AddListener(on => display.OnOrthoCameraChanged(display.ToggleOrthographicCamera));
        display.SliderNormalMix.onValueChanged.AddListener(display.OnNormalSliderChanged);
        display.ButtonSetOrthoHeight.onClick.AddListener(display.OnSetButtonClicked);
        // Return in the height field does what the Set button does.
        Return(display.InputOrthoHeight, display.OnSetButtonClicked);
        // Not interactable until a model loads, as PanelDisplayUI leaves them when one unloads.
        foreach (var control in new Selectable[] { display.ToggleOrthographicCamera, display.ButtonSetOrthoHeight, display.InputOrthoHeight, display.SliderNormalMix })
            control.interactable = false;
        var settings = Toolbar<PanelSettingsUi>("PanelSettings", false);
        settings.dropdownUnits.onValueChanged.AddListener(settings.OnUnitSelected);
        settings.DropdownClipFormat.onValueChanged.AddListener(settings.OnClipFormatSelected);
        // As with the ortho toggle, the handler is given the toggle, not its bool.
        settings.ToggleAutoMode.onValueChanged.AddListener(on => settings.OnAutohideToolbarChanged(settings.ToggleAutoMode));

        var instructions = Dialog<PanelInstructionsUI>("PanelInstructions");
        instructions.Panel = instructions.gameObject;
        // NewButton rows are 34 apart from y = -10: the four buttons sit at -10, -44, -78 and
        // -112.
        instructions.ButtonManual = NewButton(instructions.transform, "ButtonManual", instructions.OpenWebManual, 0).gameObject;
        instructions.ButtonEmail = NewButton(instructions.transform, "ButtonEmail", instructions.OnEmailSupport, 1).gameObject;
        NewButton(instructions.transform, "ButtonClose", instructions.OnClose, 2);
        NewButton(instructions.transform, "ButtonCopyVersion", instructions.OnCopyVersion, 3);
        main.PanelInstructions = instructions.gameObject;

        var question = Dialog<QuestionUI>("PanelQuestion");
        question.enabler = enabler;
        question.Panel = question.gameObject;
        // Each button's own caption replaces the made text field, and the dialog keeps the
        // caption.
        question.okText = Label(question.OK, question.okText);
        question.cancelText = Label(question.Cancel, question.cancelText);
        question.OK.onClick.AddListener(question.OnOkClicked);
        question.Cancel.onClick.AddListener(question.OnCancelClicked);

        var enterText = Dialog<EnterTextUI>("PanelEnterText");
        enterText.enabler = enabler;
        enterText.Panel = enterText.gameObject;
        enterText.OK.onClick.AddListener(enterText.OnOkClicked);
        enterText.Cancel.onClick.AddListener(enterText.OnCancelClicked);
        // Return in the text field counts as OK.
        Return(enterText.Text, enterText.OnOkClicked);

        var savePoint = Dialog<SavePointUI>("PanelSavePoint");
        savePoint.enabler = enabler;
        savePoint.Panel = savePoint.gameObject;
        // Row 3 puts OK and Cancel at y = -112, with the copy button under them at -146.
        OkCancel(savePoint, savePoint.OnOK, savePoint.OnCancel, 3);
        NewButton(savePoint.transform, "buttonCopy", savePoint.CopyToClipboard, 4);

        var crsEdit = Dialog<CrsEditUI>("PanelEditParentCrs");
        crsEdit.enabler = enabler;
        crsEdit.panelEditCrsUi = crsEdit.gameObject;
        OkCancel(crsEdit, crsEdit.OnOK, crsEdit.OnCancel, 3);
        // Tab moves from the title field to the notes field.
        Tab(crsEdit.inputCrsTitle, crsEdit.inputCrsNotes);

        var stepsEdit = Dialog<CrsEditTransformStepsUI>("PanelEditTransform");
        stepsEdit.enabler = enabler;
        stepsEdit.panelCrsUi = stepsEdit.gameObject;
        // Row 10 is y = -10 - 34 x 10 = -350.
        OkCancel(stepsEdit, stepsEdit.OnOK, stepsEdit.OnCancel, 10);
        // The steps list takes rows from the available-steps list and reports adds and drops to
        // the dialog.
        Lists(stepsEdit.listTransforms, stepsEdit.listAvailableTransforms, stepsEdit.OnTransformAdded, stepsEdit.OnTransformDropped);

        var crsAndSteps = Dialog<CrsEditCrsAndTransformUI>("PanelEditCrs");
        crsAndSteps.enabler = enabler;
        crsAndSteps.panelCrsUi = crsAndSteps.gameObject;
        // Row 16, y = -554, for the dialog that holds both the CRS fields and the steps lists.
        OkCancel(crsAndSteps, crsAndSteps.OnOK, crsAndSteps.OnCancel, 16);
        Lists(crsAndSteps.listTransforms, crsAndSteps.listAvailableTransforms, crsAndSteps.OnTransformAdded, crsAndSteps.OnTransformDropped);
        Tab(crsAndSteps.inputCrsTitle, crsAndSteps.inputCrsNotes);

        var manage = Dialog<CrsManageUI>("PanelManageCrs");
        manage.panelCrsUi = manage.gameObject;
        manage.enabler = enabler;
        // The manage dialog reuses the question, CRS and steps dialogs made above rather than
        // having its own.
        manage.questionUI = question;
        manage.crsEditUI = crsEdit;
        manage.crsEditTransformStepsUI = stepsEdit;
        manage.dropdownSurveys.onValueChanged.AddListener(manage.OnSurveySelected);
        manage.dropdownModels.onValueChanged.AddListener(manage.OnModelSelected);
        manage.dropdownParentCrss.onValueChanged.AddListener(manage.OnParentCrsSelected);
        manage.dropdownChildCrss.onValueChanged.AddListener(manage.OnChildCrsSelected);
        manage.buttonEditParentCrs.onClick.AddListener(manage.OnEditParentCrsButtonPress);
        manage.buttonNewTransform.onClick.AddListener(manage.OnNewTransformButtonPress);
        manage.buttonEditTransform.onClick.AddListener(manage.OnEditTransformButtonPress);
        manage.buttonDeleteTransform.onClick.AddListener(manage.OnDeleteTransformButtonPress);
        manage.buttonNewChildCrs.onClick.AddListener(manage.OnNewChildCrsButtonPress);
        manage.buttonEditChildCrs.onClick.AddListener(manage.OnEditChildCrsButtonPress);
        manage.buttonDeleteChildCrs.onClick.AddListener(manage.OnDeleteChildCrsButtonPress);
        manage.buttonUpload.onClick.AddListener(manage.OnUploadChanges);
        manage.buttonClose.onClick.AddListener(manage.OnClose);
        // The busy image starts hidden.
        manage.ImageBusy.gameObject.SetActive(false);

        var crs = Dialog<CrsUI>("PanelCrs");
        crs.enabler = enabler;
        crs.viewerView = view;
        crs.crsEditCrsAndTransformUI = crsAndSteps;
        crs.panelCrsUi = crs.gameObject;
        crs.questionUI = question;
        // An empty child that the CRS dialog gets as its edit area.
        crs.panelEdit = new GameObject("PanelEdit", typeof(RectTransform));
        crs.panelEdit.transform.SetParent(crs.transform, false);
        crs.dropdownCRS.onValueChanged.AddListener(crs.OnCrsSelected);
        crs.buttonEdit.onClick.AddListener(crs.OnButtonEditClicked);
        crs.buttonNew.onClick.AddListener(crs.OnButtonNewClicked);
        crs.buttonDelete.onClick.AddListener(crs.OnButtonDeleteClicked);
        crs.buttonLock.onClick.AddListener(crs.OnLock);
        crs.buttonUnlock.onClick.AddListener(crs.OnUnlock);
        crs.imageItemLocked.gameObject.SetActive(false);
        // Row 14 is y = -486; the manage button shares that row at x = 200.
        NewButton(crs.transform, "buttonClose", crs.OnClose, 14);
        // Managing CRSs sends the changes to the server: offered to a signed-in user allowed to.
        var manageCrs = NewButton(crs.transform, "buttonManageCrs", () => { crs.OnClose(); vc.ManageCrs(); }, 14, 1);
        // This is added before the SelectCrs listener further down, and a UnityEvent calls
        // listeners in the order they were added, so the manage button's visibility is set from
        // Customiser each time before SelectCrs runs.
        main.ButtonCrs.onClick.AddListener(() => manageCrs.gameObject.SetActive(Customiser.Instance.AllowCrsManagement));

        var local = UiFactory.Panel<LocalAssetBundleUI>(canvas, "LocalSurveys");
        local.viewerController = vc;
        local.panelLocalAssetBundles = HeldPanel(local, "PanelLocalSurveys");
        // Shares the title's heading text with the remote bundles dialog.
        local.headingText = heading;
        local.enabler = enabler;
        // The progress bar starts hidden.
        local.progressBar.gameObject.SetActive(false);
        // The new index is dropped.
        local.previousBundles.onValueChanged.AddListener(i => local.SetModelIdFromPreviousDropdown());
        local.loadButton.onClick.AddListener(local.OnLoad);
        local.closeButton.onClick.AddListener(local.HidePanel);

        var remote = Dialog<AssetBundleUI>("PanelSurveys");
        remote.assetCache = cache;
        remote.panelAssetBundles = remote.gameObject;
        // The dialog's own heading is destroyed, so both bundle panels hold the one heading under
        // the title.
        Object.DestroyImmediate(remote.headingText.gameObject);
        remote.headingText = heading;
        remote.enabler = enabler;
        remote.progressBar.gameObject.SetActive(false);
        remote.dropdownSurveys.onValueChanged.AddListener(remote.OnSurveySelected);
        remote.loadButton.onClick.AddListener(remote.OnLoad);
        remote.cancelButton.onClick.AddListener(remote.OnCancel);
        remote.closeButton.onClick.AddListener(remote.HidePanel);

        // Shown at the first frame: its Start signs in, or hides it in a standalone copy.
        var login = UiFactory.Panel<LoginUI>(canvas, "PanelLogin");
        // Centred on the canvas.
        Place(login, 0.5f, 0.5f);
        login.mainUI = main;
        login.enabler = enabler;
        login.viewerController = vc;
        login.assetCache = cache;
        login.panelLogin = login.gameObject;
        login.buttonSignIn.onClick.AddListener(login.OnSignIn);
        login.buttonForgotPassword.onClick.AddListener(login.OnForgotPassword);
        login.buttonClose.onClick.AddListener(login.HidePanel);
        login.buttonPasswordOK.onClick.AddListener(login.OnPasswordOK);
        login.buttonPasswordCancel.onClick.AddListener(login.OnPasswordCancel);
        // Tab goes from username to password, and Return in the password field signs in.
        Tab(login.inputUsername, login.inputPassword);
        Return(login.inputPassword, login.OnSignIn);

        var measure = UiFactory.Panel<MeasureDistanceUI>(canvas, "MeasureDistance");
        measure.Panel = HeldPanel(measure, "PanelMeasure");
        measure.ViewerView = view;
        measure.ViewerController = vc;
        measure.FirstPointColour = Color.red;
        measure.SecondPointColour = Color.green;
        measure.dropdownUnits.onValueChanged.AddListener(measure.OnUnitSelected);

        var context = UiFactory.Panel<PanelPlaneContextUI>(canvas, "PanelPlaneContext");
        // Top-left pivot at 180 by 146; PopupMenuController.Show moves that corner to the pointer.
        Place(context, 0f, 1f, 180f, 146f);
        context.PanelContext = context.gameObject;
        // The four choices sit on rows 0 to 3, y = -10 to -112, each going through
        // PopupMenuController.
        NewButton(context.transform, "ToggleClippingPlane", popupMenu.ToggleClippingPlane, 0);
        NewButton(context.transform, "FlipClippingPlane", popupMenu.FlipClippingPlane, 1);
        NewButton(context.transform, "DuplicatePlane", popupMenu.DuplicatePlane, 2);
        NewButton(context.transform, "DeletePlane", popupMenu.DeletePlane, 3);
        // Hidden until a plane is right-clicked.
        context.gameObject.SetActive(false);

        var picker = UiFactory.Panel<ColorPicker>(canvas, "PanelColourPicker");
        // Bottom right, 400 by 50, hidden at start.
        Place(picker, 1f, 0f, 400f, 50f);
        picker.gameObject.SetActive(false);
        // The made controls fill two columns of the editor's panel, the third holds the rest.
        var editor = UiFactory.Panel<AnnotationShapeEditor>(canvas, "AnnotationEditor");
        editor.PanelAnnotationEditor = HeldPanel(editor, "PanelAnnotationEditor");
        // The held panel is the visible one, so the editor's size and the third column are placed
        // on it.
        var editorPanel = editor.PanelAnnotationEditor.GetComponent<Image>();
        Place(editorPanel, 0f, 1f, 1200f, 600f);
        editor.viewerController = vc;
        editor.EnterTextUI = enterText;
        editor.picker = picker;
        editor.OnLoadFileOk = new StringEvent();
        editor.ButtonEditShapeText = Label(editor.buttonEditShape, editor.ButtonEditShapeText);
        // The made Sync and Load buttons are destroyed and the fields pointed at buttonUpload and
        // buttonLoad, so each field names a button that is also wired below.
        Object.DestroyImmediate(editor.ButtonSync.gameObject);
        Object.DestroyImmediate(editor.ButtonLoad.gameObject);
        editor.ButtonSync = editor.buttonUpload;
        editor.ButtonLoad = editor.buttonLoad;
        // NewButton sets the row's y and Column then moves the button to x = 810: Add at y = -10,
        // Close at -44.
        Column(NewButton(editorPanel.transform, "ButtonAddAnnotation", editor.AddAnnotation, 0));
        Column(NewButton(editorPanel.transform, "ButtonClose", () => editor.Show(false), 1));
        // The swatches follow in the same column on rows 2 to 4, at y = -78, -112 and -146.
        editor.PanelTextColour = Swatch(editorPanel, "PanelTextColour", editor.SetAnnotationForegroundColour, 2);
        editor.PanelLabelColour = Swatch(editorPanel, "PanelLabelColour", editor.SetAnnotationBackgroundColour, 3);
        editor.PanelShapeColour = Swatch(editorPanel, "PanelShapeColour", editor.SetShapeColour, 4);
        var advanced = UiFactory.Control<Image>(editorPanel.transform, "PanelAdvancedShapeOptions");
        // Its top left sits at (810, -180), under the swatch at -146.
        Place(advanced, 0f, 1f, 380f, 146f).anchoredPosition = new Vector2(810f, -180f);
        int row = 0;
        foreach (var input in new[] { editor.InputSegmentLength, editor.InputProjectionDistance, editor.InputMaxExtraTriangles })
        {
            // SetParent with false keeps each input's local layout values, which Place then
            // overwrites.
            input.transform.SetParent(advanced.transform, false);
            // row++ yields 0, 1 and 2, placing the three inputs at y = -10, -44 and -78 inside the
            // advanced panel.
            Place(input, 0f, 1f, 360f, 30f).anchoredPosition = new Vector2(10f, -10f - 34f * row++);
        }
        // Row 3, y = -112, under the three inputs.
        NewButton(advanced.transform, "ButtonCloseAdvanced", editor.CloseAdvanced, 3);
        // The advanced panel starts hidden; ShowAdvanced and CloseAdvanced are wired to buttons
        // for it.
        advanced.gameObject.SetActive(false);
        editor.PanelAdvancedShapeOptions = advanced.gameObject;
        editor.ImageBusy.gameObject.SetActive(false);
        editor.imagePadlock.gameObject.SetActive(false);
        editor.imageItemLocked.gameObject.SetActive(false);
        editor.ButtonSetAnnotationPosition.onClick.AddListener(editor.ToggleSetAnnotationPosition);
        editor.DropdownAnnotations.onValueChanged.AddListener(editor.OnAnnotationChanged);
        editor.DropdownShapes.onValueChanged.AddListener(editor.OnShapeChanged);
        editor.InputAnnotationLabel.onValueChanged.AddListener(editor.SetAnnotationLabel);
        editor.InputAnnotationHover.onValueChanged.AddListener(editor.SetAnnotationHover);
        editor.InputAnnotationHtml.onValueChanged.AddListener(editor.SetAnnotationHtml);
        editor.InputAnnotationUrl.onValueChanged.AddListener(editor.SetAnnotationUrl);
        editor.InputLineThickness.onValueChanged.AddListener(editor.SetLineThickness);
        editor.InputHoverDistance.onValueChanged.AddListener(editor.SetHoverDistance);
        editor.InputSegmentLength.onValueChanged.AddListener(editor.SetSegmentLength);
        editor.InputProjectionDistance.onValueChanged.AddListener(editor.SetProjectionDistance);
        editor.InputMaxExtraTriangles.onValueChanged.AddListener(editor.SetMaxExtraTriangles);
        editor.ToggleIsClosed.onValueChanged.AddListener(editor.SetIsClosed);
        editor.ToggleIsFilled.onValueChanged.AddListener(editor.SetIsFilled);
        editor.ToggleFitToSurface.onValueChanged.AddListener(editor.SetFitToSurface);
        editor.ToggleOnlyShowShapesBeingEdited.onValueChanged.AddListener(editor.SetOnlyShowShapesBeingEdited);
        editor.ButtonAdvanced.onClick.AddListener(editor.ShowAdvanced);
        editor.buttonLock.onClick.AddListener(editor.OnLock);
        editor.buttonUnlock.onClick.AddListener(editor.OnUnlock);
        editor.buttonDelete.onClick.AddListener(editor.DeleteAnnotation);
        editor.buttonAddShape.onClick.AddListener(editor.AddShape);
        editor.buttonDeleteShape.onClick.AddListener(editor.DeleteShape);
        editor.buttonDeleteLastPoint.onClick.AddListener(editor.DeletePoint);
        editor.buttonEditShape.onClick.AddListener(editor.ToggleShapeAddPoints);
        editor.buttonUpload.onClick.AddListener(editor.SyncWithServer);
        editor.buttonSave.onClick.AddListener(editor.SaveAnnotations);
        editor.buttonLoad.onClick.AddListener(editor.LoadFile);
        main.ButtonEditAnnotations.onClick.AddListener(editor.ToggleAnnotationEditor);
        // ViewerController gets the visible editor panel, not the holder.
        vc.AnnotationEditPanel = editorPanel.gameObject;

        vc.annotationController = annotations;
        vc.planeController = planes;
        vc.enabler = enabler;
        // The bool passes straight through to PlaneController.HidePlanes.
        vc.HidePlanes = new BoolEvent();
        vc.HidePlanes.AddListener(planes.HidePlanes);
        vc.savePointUI = savePoint;
        vc.viewerView = view;
        vc.OnDirty = new UnityEvent();
        vc.UiCanvas = ui;
        vc.rootCanvas = ui.gameObject;
        vc.crsUi = crs;
        vc.crsManageUi = manage;
        vc.assetBundleUI = remote;
        vc.PlaneMaterial = new Material(Shader.Find("Standard"));
        view.rotationOriginMarker = marker;
        view.viewerController = vc;
        view.MainUI = main;
        view.enabler = enabler;
        view.canvas = ui.gameObject;
        view.axisIndicator = axes.gameObject;
        view.PowerController = power;
        view.HeadingText = heading;
        // One blank 32 by 32 texture serves as all three cursors.
        view.cursorRotate = view.cursorDrag = view.cursorPlane = new Texture2D(32, 32);
        enabler.viewerController = vc;
        enabler.popupMenuController = popupMenu;
        enabler.planeController = planes;
        enabler.annotationController = annotations;
        planes.viewerController = vc;
        annotations.annotationParent = annotationParent;
        annotations.enabler = enabler;
        annotations.viewerController = vc;
        annotations.plot3dPoly = plot;
        // Finds the marker that Prefabs registered: its object was named Annotation and Add
        // registers under that name, hence the cast to GameObject.
        annotations.annotationPrefab = (GameObject)Resources.Load("Annotation");
        cache.viewerController = vc;
        popupMenu.enabler = enabler;
        popupMenu.planeController = planes;
        popupMenu.panelPlaneContextUI = context;
        plot.material = new Material(Shader.Find("Standard"));
        plot.viewerController = vc;
        main.ButtonLoadLocal.onClick.AddListener(local.ShowPanel);
        main.ButtonInstructions.onClick.AddListener(instructions.ShowPanel);
        main.ButtonQuit.onClick.AddListener(exit.Quit);
        main.ButtonCrs.onClick.AddListener(vc.SelectCrs);
        main.ButtonLoadRemote.onClick.AddListener(remote.ShowPanel);
        main.ButtonLogin.onClick.AddListener(login.ShowPanel);
        main.ButtonLogout.onClick.AddListener(login.Logout);
        main.ButtonGoOnline.onClick.AddListener(login.GoOnline);

        // A copy with surveys beside it is a standalone viewer; otherwise the user signs in.
        Customiser.Instance.LocalMode = AssetCache.GetStandaloneAssetBundleMetas().Count > 0;
        // A missing system-info record is replaced with a new one before the UI is set up.
        if (Persistence.Instance.DbSystemInfo == null)
            Persistence.Instance.DbSystemInfo = new DbSystemInfo();
        // The UI state is chosen while the viewer is still inactive.
        main.SetupUI(Customiser.Instance.LocalMode ? MainUI.UIState.NormalMode : MainUI.UIState.Login);
        // Now each viewer component wakes, with every reference above in place.
        viewer.SetActive(true);
    }

    static RectTransform Place(Component c, float x, float y, float width = 0f, float height = 0f)
    {
        // Anchors and pivot go to one point and the offset is zeroed, so the pivot sits on that
        // point of the parent: (1, 1) puts the top right corner in the parent's top right.
        var rt = (RectTransform)c.transform;
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(x, y);
        rt.anchoredPosition = Vector2.zero;
        // A width of 0 keeps the size the control already has.
        if (width > 0f)
            rt.sizeDelta = new Vector2(width, height);
        return rt;
    }

    // A hidden dialog at the top left that the pointer can drag, keeping its place in the settings.
    static T Dialog<T>(string name) where T : Component
    {
        var panel = UiFactory.Panel<T>(canvas, name);
        // Top-left corner on the canvas's top left.
        Place(panel, 0f, 1f);
        Drag(panel);
        panel.gameObject.SetActive(false);
        return panel;
    }

    // A component that watches input while its panel shows (or must hear OnApplicationQuit) sits on
    // the panel's parent, which stays active; its made controls move into the hidden, draggable panel.
    // The holder spans the canvas, so the canvas positions that DragPanel sets are the panel's own.
    static GameObject HeldPanel(Component holder, string name)
    {
        // The stretched holder's own Image is switched off so that it neither draws nor catches
        // the pointer across the canvas.
        holder.GetComponent<Image>().enabled = false;
        var panel = UiFactory.Panel<Image>(holder.transform, name);
        // Moves the holder's made controls into the new panel and leaves the panel itself in
        // place.
        foreach (Transform t in holder.transform)
            if (t != panel.transform)
                t.SetParent(panel.transform, false);
        var rt = (RectTransform)holder.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        // Anchors at 0 and 1 with a zero sizeDelta make the holder exactly the canvas's size.
        rt.sizeDelta = Vector2.zero;
        Place(panel, 0f, 1f);
        Drag(panel);
        panel.gameObject.SetActive(false);
        return panel.gameObject;
    }

    static void Drag(Component panel)
    {
        var drag = panel.gameObject.AddComponent<DragPanel>();
        // Every draggable panel reports to the one Enabler set in Build.
        drag.enabler = enabler;
        drag.StorePosition = drag.StoreSize = true;
    }

    // A panel 200 wide at the left or right edge, out of the screen until its toolbar opens it.
    static T Toolbar<T>(string name, bool left) where T : Component
    {
        var panel = UiFactory.Panel<T>(canvas, name);
        var rt = (RectTransform)panel.transform;
        // Each control is narrowed to 180 wide, keeping its height, inside the 200-wide panel.
        foreach (RectTransform control in rt)
            control.sizeDelta = new Vector2(180f, control.sizeDelta.y);
        rt.sizeDelta = new Vector2(200f, 600f);
        rt.anchorMin = rt.anchorMax = new Vector2(left ? 0f : 1f, 0.2f);
        rt.pivot = Vector2.zero;
        // Pivot at the bottom left: on the left, x = -200 puts the panel's right edge on the
        // canvas's left edge; on the right, x = 0 puts its left edge on the canvas's right edge,
        // so both start just out of view, 20% up the screen.
        rt.anchoredPosition = new Vector2(left ? -200f : 0f, 0f);
        var bar = panel.gameObject.AddComponent<PanelToolbarUI>();
        bar.LeftPosition = left;
        bar.Panel = panel.gameObject;
        bar.PanelRect = rt;
        // No model-edit buttons are given to the toolbar.
        bar.ButtonsModelEdit = new Button[0];
        // The open and close button is 30 by 30, and its caption goes into ButtonText.
        bar.ButtonOpenClose = UiFactory.Control<Button>(rt, "ButtonOpenClose");
        ((RectTransform)bar.ButtonOpenClose.transform).sizeDelta = new Vector2(30f, 30f);
        bar.ButtonText = bar.ButtonOpenClose.GetComponentInChildren<Text>();
        bar.ButtonOpenClose.onClick.AddListener(bar.OnButtonOpenClose);
        return panel;
    }

    internal static Button NewButton(Transform parent, string name, UnityAction action, int row, int column = 0)
    {
        var button = UiFactory.Control<Button>(parent, name);
        // Row r, column c lands at (10 + 190c, -10 - 34r) from the parent's top left: row 2,
        // column 1 is (200, -78).
        Place(button, 0f, 1f).anchoredPosition = new Vector2(10f + 190f * column, -10f - 34f * row);
        button.onClick.AddListener(action);
        return button;
    }

    // A dialog's OK and Cancel buttons side by side, in the row below its made controls.
    static void OkCancel(Component dialog, UnityAction ok, UnityAction cancel, int row)
    {
        NewButton(dialog.transform, "buttonOK", ok, row);
        NewButton(dialog.transform, "buttonCancel", cancel, row, 1);
    }

    // The button's own caption takes the place of the separate text made for the field.
    static Text Label(Button button, Text made)
    {
        // DestroyImmediate removes it at once, not at the end of the frame.
        Object.DestroyImmediate(made.gameObject);
        return button.GetComponentInChildren<Text>(true);
    }

    // Into the third column of the annotation editor, at the row it was given.
    static RectTransform Column(Component c)
    {
        var rt = (RectTransform)c.transform;
        // Only x changes; the y that NewButton gave for the row stays.
        rt.anchoredPosition = new Vector2(810f, rt.anchoredPosition.y);
        return rt;
    }

    // A colour sample that opens the picker when clicked.
    static GameObject Swatch(Component panel, string name, UnityAction pick, int row)
    {
        var swatch = UiFactory.Control<Image>(panel.transform, name);
        // Same row spacing as NewButton, in the third column at x = 810.
        Place(swatch, 0f, 1f).anchoredPosition = new Vector2(810f, -10f - 34f * row);
        var click = new EventTrigger.Entry();
        click.callback.AddListener(data => pick());
        swatch.gameObject.AddComponent<EventTrigger>().triggers.Add(click);
        return swatch.gameObject;
    }

    static void Return(InputField input, UnityAction action)
    {
        // Each field gets its own OnReturn with a new event that carries the one action.
        var onReturn = input.gameObject.AddComponent<OnReturn>();
        onReturn.OnReturnPressed = new UnityEvent();
        onReturn.OnReturnPressed.AddListener(action);
    }

    /// <summary>
    /// The first field gets a TabToNext that points at the second.
    /// </summary>
    static void Tab(InputField input, InputField next) => input.gameObject.AddComponent<TabToNext>().nextInput = next;

    // Rows are dragged from the palette (which keeps its own) into the list, reordered, or dragged out.
    static void Lists(ReorderableList list, ReorderableList palette, UnityAction<ReorderableList.ReorderableListEventStruct> added,
        UnityAction<ReorderableList.ReorderableListEventStruct> dropped)
    {
        // Adds and drops on the working list go to the dialog's handlers.
        list.OnElementAdded.AddListener(added);
        list.OnElementDropped.AddListener(dropped);
        // CloneDraggedObject leaves the palette row in place and drags a copy; IsDropable set to
        // false refuses drops onto the palette.
        palette.CloneDraggedObject = true;
        palette.IsDropable = false;
    }
}
