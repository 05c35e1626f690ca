/*
 * Lets a UI panel be dragged by the pointer and keeps it inside its parent canvas every frame. It
 * can also save and restore the panel's position and size in the settings, keyed by the
 * GameObject's name. While a drag is in progress the Enabler is switched to Dialog mode so scene
 * input is blocked, and the previous mode is restored when the drag ends. A drag moves the panel
 * only after OnPointerDown has recorded where inside the panel it was grabbed.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using Assets.SurveyViewer.Utils;

/// <summary>
/// Allows dialogs to be dragged around.
/// Also have the ability to store position in config file
/// </summary>
public class DragPanel : MonoBehaviour, IPointerDownHandler, IDragHandler, IEndDragHandler, IBeginDragHandler
{
    public Enabler enabler;
    /// <summary>
    /// Where the pointer went down, in the panel's local space; zero means no grab is recorded, and
    /// OnDrag then does nothing.
    /// </summary>
    private Vector2 pointerDownPosition = Vector2.zero;
    /// <summary>
    /// The Enabler mode active before the drag, restored in OnEndDrag.
    /// </summary>
    private Enabler.Thing StoredEnableAction;
    private RectTransform canvasRectTransform;
    private RectTransform panelRectTransform;
    /// <summary>
    /// StoreSize and StorePosition control both the restoring in LoadPositionAndSize and the saving
    /// in SavePositionAndSize.
    /// </summary>
    public bool StoreSize=false;
    public bool StorePosition=false;

    void Start()
    {
        // Repeats the Awake setup; both calls run only when a parent Canvas is found, because
        // ClampPanelToWindow needs both RectTransforms.
        Canvas canvas = GetComponentInParent<Canvas>();
        if (canvas != null)
        {
            canvasRectTransform = canvas.transform as RectTransform;
            panelRectTransform = GetComponent<RectTransform>();
            LoadPositionAndSize();
            ClampPanelToWindow();
        }
    }

    void Awake()
    {
        Canvas canvas = GetComponentInParent<Canvas>();
        if (canvas != null)
        {
            canvasRectTransform = canvas.transform as RectTransform;
            panelRectTransform = GetComponent<RectTransform>();
            LoadPositionAndSize();
            ClampPanelToWindow();
        }
    }

    private void Update()
    {
        // Clamping every frame pulls the panel back in when the window shrinks or a restored
        // position lies outside it; a panel with no parent Canvas has nothing to be kept in.
        if (panelRectTransform != null)
        {
            ClampPanelToWindow();
        }
    }

    public void OnPointerDown(PointerEventData data)
    {
        //sometimes when we have an encapsulated prefab this will be null, find the parents
        if (panelRectTransform == null)
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas != null)
            {
                canvasRectTransform = canvas.transform as RectTransform;
                panelRectTransform = GetComponent<RectTransform>();
            }
        }

        if (panelRectTransform != null)
        {
            // Moves the panel last among its siblings so it draws over the other panels.
            panelRectTransform.SetAsLastSibling();
            // Records the grab offset from the panel's pivot; OnDrag subtracts it so the grabbed
            // point stays under the pointer.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(panelRectTransform, data.position, data.pressEventCamera, out pointerDownPosition);
        }
    }

    public void OnDrag(PointerEventData data)
    {
        if (panelRectTransform == null || pointerDownPosition == Vector2.zero)
        {
            return;
        }

        // The pointer is first clamped to the canvas corners, so moving the pointer past the
        // canvas edge does not move the panel further.
        Vector2 pointerPosition = ClampToWindow(data);

        Vector2 localPointerPosition;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
            canvasRectTransform, pointerPosition, data.pressEventCamera, out localPointerPosition))
        {
            // Example: grabbed 20, 10 from the pivot with the pointer at 300, 200 in canvas space,
            // the panel goes to 280, 190.
            panelRectTransform.localPosition = localPointerPosition - pointerDownPosition;
        }
    }

    private void LoadPositionAndSize()
    {
        try
        {
            // Saved values are applied only when the flag is set and an entry exists for this
            // name; any error leaves the panel as laid out.
            if (Persistence.Instance.Settings.PanelPositions.ContainsKey(transform.name)
                &&StorePosition)
            {
                panelRectTransform.localPosition = Persistence.Instance.Settings.PanelPositions[transform.name];
            }

            if (Persistence.Instance.Settings.PanelSizes.ContainsKey(transform.name)
                && StoreSize)
            {
                panelRectTransform.sizeDelta = Persistence.Instance.Settings.PanelSizes[transform.name];
            }

        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Writes only into the settings dictionaries; panels with the same GameObject name share one
    /// entry.
    /// </summary>
    public void SavePositionAndSize()
    {
        if (panelRectTransform != null)
        {
            if (StorePosition)
            {
                if (Persistence.Instance.Settings.PanelPositions.ContainsKey(transform.name))
                {
                    Persistence.Instance.Settings.PanelPositions[transform.name] = panelRectTransform.localPosition;
                }
                else
                {
                    Persistence.Instance.Settings.PanelPositions.Add(transform.name, panelRectTransform.localPosition);
                }
            }

            if (StoreSize)
            {
                if (Persistence.Instance.Settings.PanelSizes.ContainsKey(transform.name))
                {
                    Persistence.Instance.Settings.PanelSizes[transform.name] = panelRectTransform.sizeDelta;
                    // Returns after updating an existing size; a name not yet stored falls through
                    // to Add.
                    return;
                }

                Persistence.Instance.Settings.PanelSizes.Add(transform.name, panelRectTransform.sizeDelta);
            }
        }
    }

    private void ClampPanelToWindow()
    {
        var canvasWorldCorners = new Vector3[4];
        // Corner 0 is bottom-left and corner 2 is top-right in GetWorldCorners order, so the
        // checks below test the right, left, top and bottom edges.
        canvasRectTransform.GetWorldCorners(canvasWorldCorners);
        var panelWorldCorners = new Vector3[4];
        panelRectTransform.GetWorldCorners(panelWorldCorners);

        if (panelWorldCorners[2].x > canvasWorldCorners[2].x)
        {
            // Example: a panel whose right edge is at 1050 in a canvas ending at 1000 moves left
            // by 50. The corners are not re-read between checks.
            panelRectTransform.position = panelRectTransform.position -
                                            new Vector3(panelWorldCorners[2].x - canvasWorldCorners[2].x, 0, 0);
        }

        if (panelWorldCorners[0].x < canvasWorldCorners[0].x)
        {
            panelRectTransform.position = panelRectTransform.position +
                                            new Vector3(canvasWorldCorners[0].x - panelWorldCorners[0].x, 0, 0);
        }


        if (panelWorldCorners[2].y > canvasWorldCorners[2].y)
        {
            panelRectTransform.position = panelRectTransform.position -
                                            new Vector3(0, panelWorldCorners[2].y - canvasWorldCorners[2].y, 0);
        }

        if (panelWorldCorners[0].y < canvasWorldCorners[0].y)
        {
            panelRectTransform.position = panelRectTransform.position +
                                            new Vector3(0, canvasWorldCorners[0].y - panelWorldCorners[0].y, 0);
        }
    }

    private Vector2 ClampToWindow(PointerEventData data)
    {
        Vector2 rawPointerPosition = data.position;

        var canvasCorners = new Vector3[4];
        canvasRectTransform.GetWorldCorners(canvasCorners);

        // Keeps the pointer's screen position between the canvas's bottom-left and top-right world
        // corners.
        float clampedX = Mathf.Clamp(rawPointerPosition.x, canvasCorners[0].x, canvasCorners[2].x);
        float clampedY = Mathf.Clamp(rawPointerPosition.y, canvasCorners[0].y, canvasCorners[2].y);

        return new Vector2(clampedX, clampedY);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        // Clears the grab so the next drag needs a fresh OnPointerDown, then restores the Enabler
        // mode saved in OnBeginDrag and saves the layout.
        pointerDownPosition = Vector2.zero;
        if (enabler != null)
        {
            enabler.EnableAction(StoredEnableAction);
        }
        SavePositionAndSize();
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (enabler != null)
        {
            // The current mode is remembered before switching, so OnEndDrag puts back whatever was
            // active, not just Ready.
            StoredEnableAction = enabler.CurrentAction;
            enabler.EnableAction(Enabler.Thing.Dialog);
        }
    }
}
