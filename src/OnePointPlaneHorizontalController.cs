/*
 * Builds a plane from one clicked model point and two more points offset from it in native CRS by
 * CurrentToNativeCrsVector of (0,1,0) and (1,0,0). A GizmoPlane on the point lets the user drag
 * it. MovePoint rebuilds the three points from the gizmo's position only and ignores its rotation.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class OnePointPlaneHorizontal : BasePlane
{
    public OnePointPlaneHorizontal()
    {
        planeType = PlaneController.PlaneType.OnePointPlaneHorizontal;
    }

    public OnePointPlaneHorizontal(OnePointPlaneHorizontal planeToCopy) : base(planeToCopy)
    {
        planeType = PlaneController.PlaneType.OnePointPlaneHorizontal;
    }

    public override BasePlane Clone()
    {
        return new OnePointPlaneHorizontal(this);
    }
}

public class OnePointPlaneHorizontalController : BasePlaneController
{
    public GameObject GizmoPlanePoint;

    public OnePointPlaneHorizontalController()
    {
        ViewerPlane = new OnePointPlaneHorizontal();
    }

    int pointIndex = 0;

    protected override void AddPlanePoint(Vector3 mousePosition)
    {
        Ray ray = Camera.main.ScreenPointToRay(mousePosition);
        int lm = LayerMask.GetMask("Models");

        if (Physics.Raycast(ray, out RaycastHit hit, float.MaxValue, lm))
        {
            AddPoint(hit.point);
        }
    }

    public void AddPoint(Vector3 point)
    {
        // pointIndex is never reset in this class, so only the first click that hits a model is
        // used.
        if (pointIndex < 1)
        {
            ViewerPlane.planePoints.Add(CrsConverter.UnityToNativeCrsPoint(point));

            // Forwards GizmoPlane's OnDisableMouse values to DisableInput: true on each drag frame
            // and false on release.
            GizmoPlanePoint.GetComponent<GizmoPlane>().OnDisableMouse.AddListener(ViewerControllerObj.DisableInput);


            GizmoPlanePoint.transform.position = point;
            GizmoPlanePoint.SetActive(Selected);

            pointIndex++;

            if (pointIndex > 0)
            {
                // Both offsets are added after conversion, so they are fixed native CRS directions
                // from the clicked point and do not depend on the model surface.
                Vector3 v1 = CrsConverter.UnityToNativeCrsPoint(point) + CrsConverter.CurrentToNativeCrsVector(new Vector3(0, 1, 0), true);
                ViewerPlane.planePoints.Add(v1);
                Vector3 v2 = CrsConverter.UnityToNativeCrsPoint(point) + CrsConverter.CurrentToNativeCrsVector(new Vector3(1, 0, 0), true);
                ViewerPlane.planePoints.Add(v2);
                MakePlaneFromPoints();
            }
        }
    }

    public override void MoveNormal(Vector3 movement)
    {
        base.MoveNormal(movement);
        GizmoPlanePoint.transform.position = CrsConverter.NativeCrsToUnityPoint(ViewerPlane.planePoints[0]);
    }

    /// <summary>
    /// Takes a Transform, the same argument GizmoPlane passes to OnMove. All three points are
    /// replaced before base.MovePoint runs.
    /// </summary>
    public override void MovePoint(Transform transform)
    {
        ViewerPlane.planePoints.Clear();

        ViewerPlane.planePoints.Add(CrsConverter.UnityToNativeCrsPoint(transform.position));

        Vector3 v1 = CrsConverter.UnityToNativeCrsPoint(transform.position) + CrsConverter.CurrentToNativeCrsVector(new Vector3(0, 1, 0), true);
        ViewerPlane.planePoints.Add(v1);
        Vector3 v2 = CrsConverter.UnityToNativeCrsPoint(transform.position) + CrsConverter.CurrentToNativeCrsVector(new Vector3(1, 0, 0), true);
        ViewerPlane.planePoints.Add(v2);
        base.MovePoint(transform);
    }

    public override void SelectPlane(bool isSelected)
    {
        base.SelectPlane(isSelected);
        GizmoPlanePoint.SetActive(isSelected);
    }
}
