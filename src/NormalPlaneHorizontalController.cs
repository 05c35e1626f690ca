/*
 * Builds a plane from one click on a model surface. It uses the hit point and two points one
 * normal length off the surface, turned a quarter turn either way around the world vertical and
 * held at one height. The surface normal is kept in native CRS beside the points. A gizmo at the
 * hit point, facing against the normal, lets the plane be moved later, and MovePoint turns its
 * pose back into the same three points.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class NormalPlaneHorizontal : BasePlane
{
    /// <summary>
    /// Surface normal as a native CRS direction. AddPoint writes it after a plane is made, and
    /// MovePoint writes it on every move.
    /// </summary>
    public Vector3 normalPoint;

    public NormalPlaneHorizontal()
    {
        planeType = PlaneController.PlaneType.NormalPlaneHorizontal;
        normalPoint = new Vector3();
    }

    public NormalPlaneHorizontal(NormalPlaneHorizontal planeToCopy) : base(planeToCopy)
    {
        planeType = PlaneController.PlaneType.NormalPlaneHorizontal;
        this.normalPoint = planeToCopy.normalPoint;
    }

    public override BasePlane Clone()
    {
        return new NormalPlaneHorizontal(this);
    }
}

public class NormalPlaneHorizontalController : BasePlaneController
{
    public GameObject GizmoNormalPoint;
    public GameObject NormalIndicator;

    public NormalPlaneHorizontalController()
    {
        ViewerPlane = new NormalPlaneHorizontal();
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
        // pointIndex lets AddPoint accept one click. It returns to 0 only when no plane could be
        // made.
        if (pointIndex < 1)
        {
            ViewerPlane.planePoints.Add(CrsConverter.UnityToNativeCrsPoint(point));

            GizmoNormalPoint.GetComponent<GizmoNormalPoint>().OnDisableMouse.AddListener(ViewerControllerObj.DisableInput);


            GizmoNormalPoint.transform.position = point;
            GizmoNormalPoint.SetActive(Selected);
            GizmoNormalPoint.transform.forward = -normal;

            pointIndex++;

            // pointIndex was just raised to 1, so this block runs on every accepted click.
            if (pointIndex > 0)
            {
                // Example: point (0,0,0) and normal (1,0,0) give rotated normals (0,0,-1) and
                // (0,0,1), so v1 is (1,0,-1) and v2 is (1,0,1). All three points lie at height 0,
                // so the plane is horizontal and contains the normal.
                Vector3 v1 = point + normal + Quaternion.Euler(0f, 90f, 0f) * normal;
                v1.y = (point + normal).y;
                Vector3 v2 = point + normal + Quaternion.Euler(0f, -90f, 0f) * normal;
                v2.y = (point + normal).y;

                ViewerPlane.planePoints.Add((CrsConverter.UnityToNativeCrsPoint(v2)));
                ViewerPlane.planePoints.Add((CrsConverter.UnityToNativeCrsPoint(v1)));

                if (MakePlaneFromPoints())
                {
                    ((NormalPlaneHorizontal)ViewerPlane).normalPoint = CrsConverter.UnityToNativeCrsDirection(normal);
                }
                else
                {
                    // No plane from these points: the next click starts again.
                    ViewerPlane.planePoints.Clear();
                    pointIndex = 0;
                }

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
        // Undoes the -normal orientation that AddPoint gave the gizmo.
        Vector3 normal = -transform.forward;

        ViewerPlane.planePoints.Clear();

        ViewerPlane.planePoints.Add(CrsConverter.UnityToNativeCrsPoint(pos));

        Vector3 v1 = pos + normal + Quaternion.Euler(0f, 90f, 0f) * normal;
        v1.y = (pos + normal).y;
        Vector3 v2 = pos + normal + Quaternion.Euler(0f, -90f, 0f) * normal;
        v2.y = (pos + normal).y;

        ViewerPlane.planePoints.Add((CrsConverter.UnityToNativeCrsPoint(v2)));
        ViewerPlane.planePoints.Add((CrsConverter.UnityToNativeCrsPoint(v1)));

        ((NormalPlaneHorizontal)ViewerPlane).normalPoint = CrsConverter.UnityToNativeCrsDirection(normal);

        base.MovePoint(transform);
    }

    protected override void Update()
    {
        // While no plane exists, the indicator previews where the next click would land and with
        // which normal, and it hides when no model is under the cursor.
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
        // Gizmo visibility follows selection, matching AddPoint, which shows the gizmo only if
        // Selected.
        GizmoNormalPoint.SetActive(isSelected);
    }
}
