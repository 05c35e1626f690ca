/*
 * A plane through three points picked on the model surface; each point has a GizmoPlane that
 * drags it.
 */
using UnityEngine;

public class ThreePointPlaneController : BasePlaneController
{
    /// <summary>
    /// One gizmo per picked point, so the array length sets how many points are picked; the
    /// two-point subclass replaces it with a two-element array.
    /// </summary>
    public GameObject[] GizmoPlanePoints = new GameObject[3];

    public ThreePointPlaneController()
    {
        ViewerPlane = new ThreePointPlane();
    }

    /// <summary>
    /// Count of points picked so far, which is also the index of the next gizmo to place; it stops
    /// at the array length.
    /// </summary>
    int pointIndex = 0;

    protected override void AddPlanePoint(Vector3 mousePosition)
    {
        Ray ray = Camera.main.ScreenPointToRay(mousePosition);
        int lm = LayerMask.GetMask("Models");

        // Only hits on the Models layer add a point, so a click that misses the model is ignored.
        if (Physics.Raycast(ray, out RaycastHit hit, float.MaxValue, lm))
        {
            AddPoint(hit.point);
        }
    }

    public void AddPoint(Vector3 point)
    {
        // Once every gizmo is placed, further points are ignored, so extra clicks do not change a
        // finished plane.
        if (pointIndex < GizmoPlanePoints.Length)
        {
            ViewerPlane.planePoints.Add(CrsConverter.UnityToNativeCrsPoint(point));

            GameObject gizmo = GizmoPlanePoints[pointIndex];
            gizmo.GetComponent<GizmoPlane>().OnDisableMouse.AddListener(ViewerControllerObj.DisableInput);
            gizmo.transform.position = point;
            // The new gizmo is shown only while this plane is selected.
            gizmo.SetActive(Selected);

            pointIndex++;

            // After the last gizmo is placed, derived points are added before the plane is built;
            // with two gizmos, a third point is appended first.
            if (pointIndex == GizmoPlanePoints.Length)
            {
                DerivePoints();
                MakePlaneFromPoints();
            }
        }
    }

    // Once every picked point is in, a plane with fewer picked points adds the rest.
    protected virtual void DerivePoints()
    {
    }

    public override void MoveNormal(Vector3 movement)
    {
        base.MoveNormal(movement);
        // Gizmos follow the moved points by index, because points were added in gizmo order;
        // derived points past the gizmos get no gizmo.
        for (int i = 0; i < GizmoPlanePoints.Length; i++)
        {
            GizmoPlanePoints[i].transform.position = CrsConverter.NativeCrsToUnityPoint(ViewerPlane.planePoints[i]);
        }
    }

    public override void MovePoint(Transform transform)
    {
        int index = System.Array.FindIndex(GizmoPlanePoints, g => g.transform == transform);
        // Only a gizmo whose point is already picked may move it, which keeps the index within
        // planePoints.
        if (index >= 0 && index < pointIndex)
        {
            ViewerPlane.planePoints[index] = CrsConverter.UnityToNativeCrsPoint(transform.position);
            // Derived points are recomputed only once all picked points exist, so they follow the
            // dragged point.
            if (pointIndex == GizmoPlanePoints.Length)
            {
                DerivePoints();
            }
            base.MovePoint(transform);
        }
    }

    public override void SelectPlane(bool isSelected)
    {
        base.SelectPlane(isSelected);
        foreach (GameObject gizmo in GizmoPlanePoints)
        {
            gizmo.SetActive(isSelected);
        }
    }
}
