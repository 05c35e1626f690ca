/*
 * Opens a plane's context panel when the right mouse button is pressed over a plane and not over
 * UI, and keeps that plane in selectedPlane while the panel shows. Escape or a left click off the
 * UI closes the panel. Each choice method, wired to the panel's buttons by Scene, hands the kept
 * plane to the PlaneController and then closes. Show and Close tell the Enabler the PopupMenu and
 * Ready states.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Right-clicking a plane opens its context menu (PanelPlaneContextUI.PanelContext) at the pointer;
/// the menu's choices act on that plane through the PlaneController and close the menu.
/// </summary>
public class PopupMenuController : MonoBehaviour
{
    public Enabler enabler;
    public PlaneController planeController;
    public PanelPlaneContextUI panelPlaneContextUI;

    public bool DisableInput { get; set; }

    GameObject selectedPlane;

    void Update()
    {
        if (DisableInput)
        {
            return;
        }

        // Read once per frame: a click on the panel's own buttons is over UI, so it neither closes
        // the panel here nor reopens it before the button's handler runs.
        bool overUi = EventSystem.current.IsPointerOverGameObject();
        if (selectedPlane != null && (Input.GetKeyDown(KeyCode.Escape) || (Input.GetMouseButtonDown(0) && !overUi)))
        {
            Close();
        }
        else if (Input.GetMouseButtonDown(1) && !overUi)
        {
            Vector3 hitPoint;
            // A right click while the panel shows doesn't meet the close test, so it reaches this
            // branch and moves the panel and the selection to the newly clicked plane.
            GameObject plane = BasePlaneController.GetPlaneUnderMouse(Input.mousePosition, out hitPoint, planeController);
            if (plane != null)
            {
                Show(plane);
            }
        }
    }

    void Show(GameObject plane)
    {
        selectedPlane = plane;
        GameObject panel = panelPlaneContextUI.PanelContext;
        panel.transform.position = Input.mousePosition;
        panel.SetActive(true);
        panel.transform.SetAsLastSibling();
        enabler.EnableAction(Enabler.Thing.PopupMenu);
    }

    public void ToggleClippingPlane() => Choose(planeController.ToggleClippingPlane);

    public void FlipClippingPlane() => Choose(planeController.FlipClippingPlane);

    public void DuplicatePlane() => Choose(planeController.DuplicatePlane);

    public void DeletePlane() => Choose(planeController.DeletePlane);

    void Choose(Action<GameObject> action)
    {
        if (selectedPlane != null)
        {
            action(selectedPlane);
        }
        Close();
    }

    public void Close()
    {
        panelPlaneContextUI.PanelContext.SetActive(false);
        selectedPlane = null;
        enabler.EnableAction(Enabler.Thing.Ready);
    }
}
