/*
 * A vertical plane (containing the current CRS's z axis) through two points picked on the model
 * surface; each point has a GizmoPlane that drags it, and the third point lies straight above the
 * first.
 */
using UnityEngine;

public class TwoPointPlaneVerticalController : ThreePointPlaneController
{
    public TwoPointPlaneVerticalController()
    {
        ViewerPlane = new TwoPointPlaneVertical();
        GizmoPlanePoints = new GameObject[2];
    }

    protected override void DerivePoints()
    {
        Vector3 above = ViewerPlane.planePoints[0] + CrsConverter.CurrentToNativeCrsVector(new Vector3(0, 0, 1), true);
        if (ViewerPlane.planePoints.Count == 3)
        {
            ViewerPlane.planePoints[2] = above;
        }
        else
        {
            ViewerPlane.planePoints.Add(above);
        }
    }
}
