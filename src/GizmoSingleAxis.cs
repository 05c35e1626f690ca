/*
 * Slides its own GameObject along its local right axis while the left mouse button drags from a
 * press on the axis collider. Each frame's step is reported through OnMove as a position delta.
 */
using UnityEngine;

public class GizmoSingleAxis : MonoBehaviour
{
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    [Space(10)]
    public int layer;

    [Space(10)]
    public Collider axis;



    public Vector3Event OnMove;



    float distance;
    Vector3 startDragWorldPosition;

    Vector3 startPos;
    bool dragging = false;

    /// <summary>
    /// Reset in Start, in OnEnable, at drag start and by Move, so the first delta of a drag is
    /// measured from where the drag began.
    /// </summary>
    Vector3 lastPos;

    void Start()
    {
        layer = LayerMask.NameToLayer("GizmoSingleAxis");

        foreach (Transform t in GetComponentsInChildren<Transform>())
        {
            t.gameObject.layer = layer;
        }

        lastPos = transform.position;
    }

    void OnEnable()
    {
        lastPos = transform.position;
    }

    void Update()
    {
        if (Input.GetMouseButtonDown(0))
        {
            Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            int layerMask = LayerMask.GetMask("GizmoSingleAxis");
            if (Physics.Raycast(ray, out RaycastHit hit, float.MaxValue, layerMask))
            {
                if (hit.collider == axis)
                {
                    distance = hit.distance;
                    startDragWorldPosition = Camera.main.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, distance));

                    startPos = transform.position;
                    lastPos = startPos;
                    dragging = true;
                }
            }
        }

        if (dragging)
        {
            Vector3 v = Camera.main.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, distance)) - startDragWorldPosition;
            // Example: with right (1,0,0) and cursor motion (2,1,0), v becomes (2,0,0). If
            // startPos is (0,0,0) and lastPos is (1.5,0,0), OnMove receives (0.5,0,0).
            v = Vector3.Project(v, transform.right);
            transform.position = startPos + v;

            if (transform.position != lastPos)
            {
                OnMove.Invoke(transform.position - lastPos);
                lastPos = transform.position;
            }

            if (Input.GetMouseButtonUp(0))
            {
                // Release ends the drag only after this frame's move has been applied and
                // reported.
                EndDrag();
                return;
            }

        }
    }

    /// <summary>
    /// Because lastPos is set to the same position, this jump does not show up as an OnMove delta.
    /// </summary>
    public void Move(Vector3 pos)
    {
        transform.position = pos;
        lastPos = pos;
    }

    void EndDrag()
    {
        dragging = false;
    }

    void OnDisable()
    {
        dragging = false;
    }
}
