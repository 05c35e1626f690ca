/*
 * Builds a plane from one click on a model surface. The three points are the hit point, the point
 * one normal length off the surface, and the hit point offset in native CRS by
 * CurrentToNativeCrsVector of (0,0,1). The plane therefore contains the surface normal, which is
 * kept in native CRS on the data class. A gizmo at the hit point, facing against the normal, lets
 * the plane be moved later, and MovePoint rebuilds the same three points from its pose.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class NormalPlaneVertical : BasePlane
{
    /// <summary>
    /// Surface normal as a native CRS direction. AddPoint writes it once a plane is made, and
    /// MovePoint writes it on every move.
    /// </summary>
    public Vector3 normalPoint;

    public NormalPlaneVertical()
    {
        planeType = PlaneController.PlaneType.NormalPlaneVertical;
        normalPoint = new Vector3();
    }

    public NormalPlaneVertical(NormalPlaneVertical planeToCopy) : base(planeToCopy)
    {
        planeType = PlaneController.PlaneType.NormalPlaneVertical;
        this.normalPoint = planeToCopy.normalPoint;
    }

    public override BasePlane Clone()
    {
        return new NormalPlaneVertical(this);
    }
}

public class NormalPlaneVerticalController : BasePlaneController
{
    public GameObject GizmoNormalPoint;
    public GameObject NormalIndicator;

    public NormalPlaneVerticalController()
    {
        ViewerPlane = new NormalPlaneVertical();
    }

    int pointIndex = 0;

    protected override void AddPlanePoint(Vector3 mousePosition)
    {
        Ray ray = Camera.main.ScreenPointToRay(mousePosition);
        int lm = LayerMask.GetMask("Models");

        if (Physics.Raycast(ray, out RaycastHit hit, float.MaxValue, lm))
        {
            AddPoint(hit.point, hit.normal);
        }
    }

    public void AddPoint(Vector3 point, Vector3 normal)
    {
        // Only one click is accepted, until a failed plane resets pointIndex to 0.
        if (pointIndex < 1)
        {
            ViewerPlane.planePoints.Add(CrsConverter.UnityToNativeCrsPoint(point));

            GizmoNormalPoint.GetComponent<GizmoNormalPoint>().OnDisableMouse.AddListener(ViewerControllerObj.DisableInput);


            GizmoNormalPoint.transform.position = point;
            GizmoNormalPoint.SetActive(Selected);

            pointIndex++;

            if (pointIndex > 0)
            {
                ViewerPlane.planePoints.Add((CrsConverter.UnityToNativeCrsPoint(point + normal)));
                // The third point is built in native CRS, by adding the converted vector to the
                // converted hit point rather than converting a Unity point.
                ViewerPlane.planePoints.Add((CrsConverter.UnityToNativeCrsPoint(point) + CrsConverter.CurrentToNativeCrsVector(new Vector3(0,0,1), true)));
                if (MakePlaneFromPoints())
                {
                    ((NormalPlaneVertical)ViewerPlane).normalPoint = CrsConverter.UnityToNativeCrsDirection(normal);

                    // The gizmo is oriented only when a plane was made. On failure it keeps the
                    // position set above and its previous rotation.
                    GizmoNormalPoint.transform.position = point;
                    GizmoNormalPoint.transform.forward = -normal;
                }
                else
                {
                    // No plane from these points: the next click starts again.
                    ViewerPlane.planePoints.Clear();
                    pointIndex = 0;
                }


                // The preview indicator is hidden once a click has been handled, whether or not a
                // plane was made.
                NormalIndicator.SetActive(false);
            }
        }
    }

    public override void MoveNormal(Vector3 movement)
    {
        base.MoveNormal(movement);
        GizmoNormalPoint.transform.position = CrsConverter.NativeCrsToUnityPoint(ViewerPlane.planePoints[0]);
        
    }

    public override void MovePoint(Transform transform)
    {
        Vector3 pos = transform.position;
        // Reads the normal back from the gizmo, which AddPoint turned to face -normal.
        Vector3 normal = -transform.forward;
        
        ViewerPlane.planePoints.Clear();
        ViewerPlane.planePoints.Add(CrsConverter.UnityToNativeCrsPoint(pos));
        ViewerPlane.planePoints.Add(CrsConverter.UnityToNativeCrsPoint(pos + normal));
        ViewerPlane.planePoints.Add((CrsConverter.UnityToNativeCrsPoint(pos) + CrsConverter.CurrentToNativeCrsVector(new Vector3(0, 0, 1), true)));
        ((NormalPlaneVertical)ViewerPlane).normalPoint = CrsConverter.UnityToNativeCrsDirection(normal);
        base.MovePoint(transform);
    }

    protected override void Update()
    {
        // Before a plane exists, the indicator previews the hovered model point and normal, and it
        // hides when no model is under the cursor.
        if (!PlaneCreated && Enabled && IsAddPointKeyDown())
        {
            Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            int lm = LayerMask.GetMask("Models");

            if (Physics.Raycast(ray, out RaycastHit hit, float.MaxValue, lm))
            {
                NormalIndicator.SetActive(true);
                NormalIndicator.transform.position = hit.point;
                NormalIndicator.transform.forward = -hit.normal;
            }
            else
            {
                NormalIndicator.SetActive(false);
            }
        }

        base.Update();
    }

    public override void SelectPlane(bool isSelected)
    {
        base.SelectPlane(isSelected);
        GizmoNormalPoint.SetActive(isSelected);
    }
}
