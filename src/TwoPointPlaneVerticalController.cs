/*
 * A vertical plane (containing the current CRS's z axis) through two points picked on the model
 * surface; each point has a GizmoPlane that drags it.
 */
using UnityEngine;

public class TwoPointPlaneVerticalController : BasePlaneController
{
    public GameObject[] GizmoPlanePoints = new GameObject[2];

    public TwoPointPlaneVerticalController()
    {
        ViewerPlane = new TwoPointPlaneVertical();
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
        if (pointIndex < 2)
        {
            ViewerPlane.planePoints.Add(CrsConverter.UnityToNativeCrsPoint(point));

            GameObject gizmo = GizmoPlanePoints[pointIndex];
            gizmo.GetComponent<GizmoPlane>().OnDisableMouse.AddListener(ViewerControllerObj.DisableInput);
            gizmo.transform.position = point;
            gizmo.SetActive(Selected);

            pointIndex++;

            if (pointIndex == 2)
            {
                ViewerPlane.planePoints.Add(AbovePoint(ViewerPlane.planePoints[0]));
                MakePlaneFromPoints();
            }
        }
    }

    Vector3 AbovePoint(Vector3 nativePoint)
    {
        return nativePoint + CrsConverter.CurrentToNativeCrsVector(new Vector3(0, 0, 1), true);
    }

    public override void MoveNormal(Vector3 movement)
    {
        base.MoveNormal(movement);
        for (int i = 0; i < GizmoPlanePoints.Length; i++)
        {
            GizmoPlanePoints[i].transform.position = CrsConverter.NativeCrsToUnityPoint(ViewerPlane.planePoints[i]);
        }
    }

    public override void MovePoint(Transform transform)
    {
        int index = System.Array.FindIndex(GizmoPlanePoints, g => g.transform == transform);
        if (index >= 0 && index < pointIndex)
        {
            ViewerPlane.planePoints[index] = CrsConverter.UnityToNativeCrsPoint(transform.position);
            if (ViewerPlane.planePoints.Count == 3)
            {
                ViewerPlane.planePoints[2] = AbovePoint(ViewerPlane.planePoints[0]);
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
