/*
 * Drags its own GameObject with the left mouse button: a press on one of three axis handles slides
 * it along that local axis, and a press on one of three plane handles slides it within that local
 * plane. A press picks the handle and records the start values, and each later frame recomputes
 * the position from them until the button is released. During a drag, OnDisableMouse gets true
 * every frame and false on release, and OnMove fires whenever the position changes.
 */
using UnityEngine;
using UnityEngine.Events;

public class GizmoPlane : MonoBehaviour
{
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    [Space(10)]
    public int layer;


    [Space(10)]
    public Collider xAxis;
    public Collider yAxis;
    public Collider zAxis;


    [Space(10)]
    public Collider xyPlane;
    public Collider xzPlane;
    public Collider yzPlane;


    public TransformEvent OnMove;
    public BoolEvent OnDisableMouse;

    GizmoAxis selectedAxis;

    RaycastHit hit;
    Ray ray;
    Plane dragplane;
    float rayDistance;
    float distance;
    /// <summary>
    /// World offset from the gizmo origin to the grabbed point. Plane drags subtract it so that
    /// this point, not the origin, stays under the cursor.
    /// </summary>
    Vector3 hitvector;

    Vector3 mousePos;
    Vector3 startDrag;
    Vector3 startPos;

    bool dragging = false;
    Vector3 lastPos;

    void Start()
    {
        layer = LayerMask.NameToLayer("GizmoPlane");

        // GetComponentsInChildren includes this object, so the root and every handle end up on the
        // layer that the raycast in Update filters on.
        foreach(Transform t in GetComponentsInChildren<Transform>())
        {
            t.gameObject.layer = layer;
        }
    }

    void Update()
    {
        if (Input.GetMouseButtonDown(0))
        {
            ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            dragplane = new Plane();
            int layerMask = LayerMask.GetMask("GizmoPlane");
            if (Physics.Raycast(ray, out hit, float.MaxValue, layerMask))
            {
                hitvector = hit.point - transform.position;
                if (hit.collider == xAxis)
                {
                    selectedAxis = GizmoAxis.X;
                    // Only the plane handles read dragplane. Its normal is the local axis left out
                    // of the handle's name, for example transform.up for XZ, so the plane spans
                    // the two named axes.
                    dragplane.SetNormalAndPosition(transform.up, transform.position);
                }
                else if (hit.collider == yAxis)
                {
                    selectedAxis = GizmoAxis.Y;
                    dragplane.SetNormalAndPosition(transform.forward, transform.position);
                }
                else if (hit.collider == zAxis)
                {
                    selectedAxis = GizmoAxis.Z;
                    dragplane.SetNormalAndPosition(transform.up, transform.position);
                }
                else if (hit.collider == xyPlane)
                {
                    selectedAxis = GizmoAxis.XY;
                    dragplane.SetNormalAndPosition(transform.forward, transform.position);
                }
                else if (hit.collider == xzPlane)
                {
                    selectedAxis = GizmoAxis.XZ;
                    dragplane.SetNormalAndPosition(transform.up, transform.position);
                }
                else if (hit.collider == yzPlane)
                {
                    selectedAxis = GizmoAxis.YZ;
                    dragplane.SetNormalAndPosition(transform.right, transform.position);
                }
                else
                {
                    // A hit on any other collider in the layer ends Update here, which also skips
                    // the drag block for this frame.
                    return;
                }

                distance = hit.distance;
                // startDrag and the per-frame point below use the same depth, so their difference
                // is the cursor motion at the grab distance.
                startDrag = Camera.main.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, distance));

                startPos = transform.position;

                dragging = true;
            }
        }

        if (dragging)
        {
            OnDisableMouse.Invoke(true);

            ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            if (dragplane.Raycast(ray, out rayDistance))
            {
                mousePos = ray.GetPoint(rayDistance);
            }


            Vector3 v = Camera.main.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, distance)) - startDrag;

            // Example: startPos (0,0,0), right (1,0,0) and v (2,1,0) project to (2,0,0), so the
            // gizmo moves to (2,0,0) and the off-axis motion is dropped.
            if (dragging && selectedAxis == GizmoAxis.X)
            {
                transform.position = startPos + Vector3.Project(v, transform.right);
            }
            if (dragging && selectedAxis == GizmoAxis.Y)
            {
                transform.position = startPos + Vector3.Project(v, transform.up);
            }
            if (dragging && selectedAxis == GizmoAxis.Z)
            {
                transform.position = startPos + Vector3.Project(v, transform.forward);
            }
            if (dragging && (selectedAxis == GizmoAxis.XY || selectedAxis == GizmoAxis.XZ || selectedAxis == GizmoAxis.YZ))
            {
                transform.position = mousePos - hitvector;
            }


            if (Input.GetMouseButtonUp(0))
            {
                EndDrag();
            }

            // This check runs after EndDrag, so the position set on the release frame is still
            // reported through OnMove.
            if (transform.position != lastPos)
            {
                lastPos = transform.position;
                OnMove.Invoke(transform);
            }
        }
    }

    void EndDrag()
    {
        dragging = false;
        OnDisableMouse.Invoke(false);
    }

    void OnDisable()
    {
        dragging = false;
    }

    enum GizmoAxis
    {
        X,
        Y,
        Z,
        XY,
        XZ,
        YZ,
        none
    }
}
