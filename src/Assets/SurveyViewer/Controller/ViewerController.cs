/*
 * Links the viewer's UI panels to its view and to the persisted settings. It forwards cursor,
 * input and CRS panel requests and tracks whether the view has unsaved changes. It also saves the
 * view state on quit, copies picked points to the clipboard, and spawns browser, upgrade and popup
 * panels from Resources prefabs. Start subscribes to published text messages and only queues them;
 * Update drains the queue into popups, so all panel creation stays on the frame loop.
 */
using Assets.SurveyViewer.View;
using System;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.UI;
namespace Assets.SurveyViewer.Controller
{
    public class ViewerController : MonoBehaviour
    {
        public AssetBundleUI assetBundleUI;
        public AnnotationController annotationController;
        public PlaneController planeController;
        public GameObject AnnotationEditPanel;
        public Enabler enabler;
        public BoolEvent HidePlanes;
        public SavePointUI savePointUI;
        public ViewerView viewerView;

        /// <summary>
        /// Set once a change is reported after a view state was applied; OnDirty fires only when
        /// this goes from false to true.
        /// </summary>
        bool isDirty = false;
        public UnityEngine.Events.UnityEvent OnDirty;

        public Canvas UiCanvas;

        public CrsUI crsUi;
        public CrsManageUI crsManageUi;

        public GameObject rootCanvas;

        // Start is called before the first frame update
        void Start()
        {
            // The handler only enqueues and touches no Unity object, leaving all UI work to
            // Update.
            PubSub.Hub.Default.Subscribe<TextMessage>(this, (msg) =>
            {
                textMessages.Enqueue(msg);

            });
        }
        // Queued, as they come in on the websocket's thread and several may come within a frame.
        ConcurrentQueue<TextMessage> textMessages = new ConcurrentQueue<TextMessage>();
        // Update is called once per frame
        void Update()
        {
            // Drains every queued message each frame, so a burst arriving in one frame shows all
            // its popups at once, stacked by ShowMessage.
            while (textMessages.TryDequeue(out TextMessage textMessage))
            {
                ShowMessage(textMessage.From, textMessage.Text, textMessage.TextMessageType);
            }

        }
        /// <summary>
        /// Sets a flag on the view; nothing here clears it, so callers pass false to allow input
        /// again.
        /// </summary>
        public void DisableInput(bool disable)
        {
            viewerView.ExternalDisableInput = disable;

        }
        public void SelectCrs()
        {
            crsUi.ShowPanel();

        }
        public void ManageCrs()
        {
            crsManageUi.ShowPanel();
        }


        #region Load/Save  
        public Material PlaneMaterial;
        /// <summary>
        /// Raises OnDirty only on a clean-to-dirty change: SetDirty(), SetDirty() raises it once,
        /// and SetDirty(false), SetDirty() raises it again. A false while clean does nothing; while
        /// dirty, any value is stored without an event.
        /// </summary>
        public void SetDirty(bool newState = true)
        {
            if (isDirty == false)
            {
                if (newState == true)
                {
                    isDirty = newState;
                    OnDirty?.Invoke();
                }
            }
            else
            {
                isDirty = newState;
            }

        }

        public void SetViewState(Chapter chapter)
        {
            viewerView.SetViewState(chapter);
            // Applying a stored view state counts as clean; the flag is set directly, so OnDirty
            // is not raised.
            isDirty = false;
        }

        /// <summary>
        /// Only the chapter's ViewState is replaced; its other members are left as they were.
        /// </summary>
        public void GetViewState(ref Chapter chapter)
        {
            chapter.ViewState = viewerView.GetViewState();
        }
        #endregion
        #region StateChange
        public void OnCursorSelected(ViewerView.CursorType cursor)
        {
            viewerView.DefaultCursor = cursor;
        }
        #endregion
        #region This handles state when app closes (via menu or close)
        /// <summary>
        /// Unity calls this when the application quits, so the view state of the open model is
        /// stored for next time.
        /// </summary>
        private void OnApplicationQuit()
        {
            SaveCurrentScene();
        }

        public void SaveCurrentScene()
        {

            // With no model loaded there is no file name to key the state by, so nothing is
            // written.
            if (ViewerModel.Instance.CurrentMeta != null)
            {
                // WriteViewState keys the state by the bundle's file name and raises the settings
                // save, which rewrites the settings files.
                Persistence.Instance.Settings.WriteViewState(ViewerModel.Instance.CurrentMeta, this.viewerView.GetViewState());
            }
        }
        #endregion

        /// <summary>
        /// Copies a picked Unity-space point as text in the format chosen in settings. If either
        /// Control key is held, it also opens the save-point panel with that same text.
        /// </summary>
        public void CopyPointToClipboard(Vector3 point)
        {
            string output = "";
            Vector3 overallPosition;

            var clipExportFormat = Persistence.Instance.Settings.ClipboardFormat;
            switch (clipExportFormat)
            {
                case ViewerSettings.ClipboardFormatEnum.TabSeparated:
                    output = CrsConverter.GetPointText(point, true);
                    break;
                case ViewerSettings.ClipboardFormatEnum.CommaSeparated:
                    // Same text as the tab-separated case, with each tab turned into a comma.
                    output = CrsConverter.GetPointText(point, true).Replace('\t', ',');
                    break;
                case ViewerSettings.ClipboardFormatEnum.JSON:
                    // Converts the Unity position to model space, then from the current CRS unit
                    // to the display unit, before writing the three components as a float array.
                    overallPosition = CrsConverter.ConvertUnit(
                    ViewerModel.Instance.CurrentCrs.Unit,
                    Persistence.Instance.Settings.DisplayUnits,
                    ModelMaths.UnityToModelPosition(point)
                    );
                    var clipboardPoint = new Model.ClipboardFormatPoint();
                    clipboardPoint.CRS = ViewerModel.Instance.CurrentCrs.Title;
                    // footInches is labelled as foot; every other display unit is labelled as
                    // itself.
                    clipboardPoint.Unit = CrsConverter.LengthUnitToString(Persistence.Instance.Settings.DisplayUnits == LengthUnit.footInches ? LengthUnit.foot : Persistence.Instance.Settings.DisplayUnits);
                    clipboardPoint.Point = new float[] { overallPosition.x, overallPosition.y, overallPosition.z };
                    output = Newtonsoft.Json.Linq.JObject.FromObject(clipboardPoint).ToString();
                    break;
            }
            // An enum value not handled above leaves output empty, and the empty string is still
            // copied.
            GUIUtility.systemCopyBuffer = output;
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                ShowSavePointPanel(output);
            }
        }
        private void ShowSavePointPanel(string point)
        {
            savePointUI.ShowPanel(point);
        }
        /// <summary>
        /// Builds a browser panel from the PanelBrowserView prefab under UiCanvas, names it after
        /// the window type, loads the URL and places it. Any exception is logged and null returned,
        /// so callers must check the result.
        /// </summary>
        public BrowserViewUI ShowBrowserView(string url, BrowserPosition position, BrowserWindowType windowType)
        {
            try
            {
                var go = Instantiate(Resources.Load("PanelBrowserView")) as GameObject;
                // false keeps the prefab's local layout relative to the canvas instead of keeping
                // its world position.
                go.transform.SetParent(UiCanvas.transform, false);
                go.name = windowType.ToString();
                var browserView = go.GetComponent<BrowserViewUI>();
                browserView.SetComponents(enabler);
                browserView.browser.LoadURL(url, true);
                browserView.SetPosition(position);
                browserView.SetWindowType(windowType);
                return browserView;
            }
            catch (Exception exp)
            {
                Debug.LogError("Exception in ShowBrowserView " + exp.ToString());
            }
            return null;
        }
        /// <summary>
        /// Builds the upgrade panel the same way as ShowBrowserView and adds version labels; it
        /// returns nothing, and failures are only logged.
        /// </summary>
        public void ShowUpgradeView(string url, BrowserPosition position, string newVersion, BrowserWindowType browserWindowType, string newTitle)
        {
            try
            {
                var go = Instantiate(Resources.Load("PanelBrowserUpgradeView")) as GameObject;
                go.transform.SetParent(UiCanvas.transform, false);
                // The object is always named UpgradeWarning; browserWindowType only reaches
                // SetWindowType.
                go.name = BrowserWindowType.UpgradeWarning.ToString();
                var browserView = go.GetComponent<UpgradePanelUI>();
                browserView.SetComponents(enabler);
                browserView.browser.LoadURL(url, true);
                browserView.SetPosition(position);
                browserView.SetWindowType(browserWindowType);
                // Only the text before the first hyphen is shown, so 1.4.2-beta becomes 1.4.2;
                // LatestVersion below keeps the full string.
                browserView.SetClientVersion(Application.version.Split('-')[0]);
                browserView.SetNewVersion(newVersion.Split('-')[0]);
                if (!string.IsNullOrEmpty(newTitle))
                {
                    browserView.SetTitle(newTitle);
                }
                browserView.LatestVersion = newVersion;
            }
            catch (Exception exp)
            {
                Debug.LogError("Exception in ShowUpgradeView " + exp.ToString());
            }
        }
        /// <summary>
        /// Adds a popup at the right edge of the root canvas, below every popup already shown, with
        /// an icon chosen by type. It does nothing when rootCanvas is unset and logs any exception.
        /// </summary>
        public void ShowMessage(string title, string message, TextMessageType type = TextMessageType.None)
        {
            try
            {
                if (rootCanvas != null)
                {
                    // Gathered before the new popup exists, so it does not count itself;
                    // FindObjectsOfType returns only active objects.
                    var instances = FindObjectsOfType<PopupMessageUI>();
                    Vector3[] v = new Vector3[4];
                    RectTransform rt = rootCanvas.transform as RectTransform;
                    // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so
                    // v[1].y is the canvas top and v[2].x its right edge.
                    rt.GetWorldCorners(v);
                    var nextPopupPos = v[1].y;
                    foreach (var item in instances)
                    {
                        RectTransform rt2 = item.panelPopup.transform as RectTransform;
                        Vector3[] v2 = new Vector3[4];
                        rt2.GetWorldCorners(v2);
                        // v2[3].y is a popup's bottom edge, so keeping the minimum places the new
                        // popup under the lowest one. Example: canvas top 1080 and popups ending
                        // at 980 and 880 give y = 880.
                        nextPopupPos = Math.Min(nextPopupPos, v2[3].y);
                    }
                    var go = Instantiate(Resources.Load("PanelPopupMessage")) as GameObject;
                    go.transform.SetParent(this.rootCanvas.transform, false);

                    var popup = go.GetComponent<PopupMessageUI>();
                    popup.textTitle.text = title;
                    popup.textMessage.text = message;
                    Sprite sprite = null;
                    switch (type)
                    {
                        case TextMessageType.Info:
                            sprite = Resources.Load<Sprite>("icons8-info-48");
                            break;
                        case TextMessageType.Error:
                            sprite = Resources.Load<Sprite>("icons8-cancel-48");
                            break;
                        case TextMessageType.Success:
                            sprite = Resources.Load<Sprite>("icons8-ok-48");
                            break;
                        // None, or any unlisted value, keeps the prefab's own image.
                        case TextMessageType.None:
                        default:
                            break;
                    }
                    if (sprite != null)
                    {
                        var image = popup.image.GetComponent<Image>();
                        if (image != null)
                        {
                            image.sprite = sprite;
                        }
                    }

                    // The y is truncated to an int before it is passed on.
                    popup.SetPositionAndColour(new Vector2(v[2].x, (int)nextPopupPos));
                }
            }
            catch (Exception exp)
            {
                Debug.LogError("Exception in ShowMessage " + exp.ToString());
            }
        }
    }
}
