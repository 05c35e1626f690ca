/*
 * Switches the viewer between input modes. While a dialog, the popup menu or the logged-out state
 * is active, scene input, planes and annotations are turned off; Ready turns them all back on.
 * CurrentAction records the last mode so callers such as DragPanel can restore it.
 */
using UnityEngine;

public class Enabler : MonoBehaviour
{
    public enum Thing
    {
        Dialog,
        PopupMenu,
        LoggedOut,
        Ready,
    }

    public ViewerController viewerController;
    public PopupMenuController popupMenuController;
    public PlaneController planeController;
    public AnnotationController annotationController;

    /// <summary>
    /// Starts as Ready and is updated only by EnableAction; setting it directly changes no input.
    /// </summary>
    public Thing CurrentAction = Thing.Ready;
    public bool InhibitCursorChange { get; set; }

    public void EnableAction(Thing thingThatsHappening)
    {
        CurrentAction = thingThatsHappening;
        switch (thingThatsHappening)
        {
            case Thing.Dialog:
                viewerController.DisableInput(true);
                popupMenuController.DisableInput = true;
                planeController.EnablePlanes(false);
                annotationController.EnableAnnotations(false);
                break;
            // Unlike Dialog and LoggedOut, this leaves popupMenuController input as it was, so the
            // menu itself stays usable.
            case Thing.PopupMenu:
                viewerController.DisableInput(true);
                planeController.EnablePlanes(false);
                annotationController.EnableAnnotations(false);
                break;
            case Thing.LoggedOut:
                viewerController.DisableInput(true);
                popupMenuController.DisableInput = true;
                planeController.EnablePlanes(false);
                annotationController.EnableAnnotations(false);
                break;
            // Ready, and any value not listed above, re-enables everything.
            default:
                viewerController.DisableInput(false);
                popupMenuController.DisableInput = false;
                planeController.EnablePlanes(true);
                annotationController.EnableAnnotations(true);
                break;
        }
    }

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
