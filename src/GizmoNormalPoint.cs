/*
 * A drag handle that slides along the visible model surface. A press on one of the listed
 * Colliders on the GizmoNormal layer starts a drag. Each frame of the drag snaps the object to the
 * Models hit under the mouse, turns it to face into the surface, suppresses other mouse handling
 * through OnDisableMouse, and raises OnMove when the position has changed. Releasing the button,
 * or disabling the object, ends the drag and hands mouse handling back.
 */
using System.Collections.Generic;
using UnityEngine;

public class GizmoNormalPoint : MonoBehaviour
{
    [Space(10)]
    public int layer;

    [Space(10)]
    public List<Collider> Colliders;

    public TransformEvent OnMove;
    public BoolEvent OnDisableMouse;

    private RaycastHit hit;
    private Ray ray;
    private Plane dragplane;
    private bool dragging;
    private Vector3 lastPos;

    /// <summary>
    /// Puts every child on the GizmoNormal layer so the press raycast, masked to that layer, can
    /// hit them.
    /// </summary>
    void Start()
    {
        layer = LayerMask.NameToLayer("GizmoNormal");
        foreach (Transform child in gameObject.GetComponentsInChildren<Transform>())
        {
            child.gameObject.layer = layer;
        }

        lastPos = transform.position;
    }

    private void OnEnable()
    {
        lastPos = transform.position;
    }

    // Update is called once per frame
    void Update()
    {
        if (Input.GetMouseButtonDown(0))
        {
            ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            dragplane = new Plane();

            int layerMask = LayerMask.GetMask("GizmoNormal");
            if (Physics.Raycast(ray, out hit, float.MaxValue, layerMask))
            {
                if (Colliders.Contains(hit.collider))
                {
                    dragplane.SetNormalAndPosition(transform.up, transform.position);
                    dragging = true;
                }
            }
        }

        if (dragging)
        {
            OnDisableMouse.Invoke(true);

            RaycastHit surfaceHit;
            var ray = Camera.main.ScreenPointToRay(Input.mousePosition);

            // restrict movement to project onto a visible model surface only

            int layerMask = LayerMask.GetMask("Models");
            if (Physics.Raycast(ray, out surfaceHit, float.MaxValue, layerMask))
            {
                transform.position = surfaceHit.point;
                transform.forward = -surfaceHit.normal; // the gizmo h stands for handle so a positive z in the gizmo points into the model and not out
            }

            if (Input.GetMouseButtonUp(0))
            {
                EndDrag();
            }

            // Runs after EndDrag, so a move made in the release frame is still reported.
            if (transform.position != lastPos)
            {
                OnMove.Invoke(transform);
                lastPos = transform.position;
            }
        }
    }

    public void Move(Vector3 pos)
    {
        transform.position = pos;
        lastPos = pos; // update last pos to prevent a move event being triggered here
    }

    void EndDrag()
    {
        dragging = false;
        OnDisableMouse.Invoke(false);
    }

    /// <summary>
    /// Hands mouse handling back if the object is switched off mid-drag.
    /// </summary>
    private void OnDisable()
    {
        if (dragging)
        {
            OnDisableMouse.Invoke(false);
        }
        dragging = false;
    }
}
