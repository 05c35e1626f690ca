/*
 * Shifts a manual plane by a movement vector, rebuilds its mesh against the current model's
 * bounds, then raises OnPlaneMoved.
 */
using UnityEngine;
using UnityEngine.Events;

public class ManualPlaneController : BasePlaneController
{
    public override void MoveNormal(Vector3 movement)
    {
        Ray ray = new Ray(Vector3.zero, movement);
        Plane plane = CrsConverter.NativePlaneToUnity(ViewerPlane.plane);
        plane.Raycast(ray, out float distance);
        Vector3 point = ray.GetPoint(distance);
        // When the ray from the origin meets the plane, point lies on it. A plane through point
        // plus movement with the same normal is the old plane shifted by the part of movement
        // along its normal.
        point = point + movement;
        plane = new Plane(plane.normal, point);

        ViewerPlane.plane = CrsConverter.UnityPlaneToNative(plane);

        Vertices = PlaneHelper.CreatePlaneObject(ViewerPlane, ModelMaths.GetBoundingBox(ViewerModel.Instance.CurrentModel), PlaneMaterial, gameObject);
        OnPlaneMoved.Invoke();
    }
}
