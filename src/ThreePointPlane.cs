/*
 * Serializable data for a three-point plane; both constructors set its type tag, and Clone copies
 * it through the base copy constructor.
 */
using System;

[Serializable]
public class ThreePointPlane : BasePlane
{
    public ThreePointPlane()
    {
        planeType = PlaneController.PlaneType.ThreePointPlane;
    }

    public ThreePointPlane(ThreePointPlane planeToCopy) : base(planeToCopy)
    {
        planeType = PlaneController.PlaneType.ThreePointPlane;
    }

    public override BasePlane Clone()
    {
        return new ThreePointPlane(this);
    }
}
