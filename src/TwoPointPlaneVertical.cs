/*
 * Serializable data for a vertical two-point plane; both constructors set its type tag, and Clone
 * copies through the base copy constructor.
 */
using System;

[Serializable]
public class TwoPointPlaneVertical : BasePlane
{
    public TwoPointPlaneVertical()
    {
        planeType = PlaneController.PlaneType.TwoPointPlaneVertical;
    }

    public TwoPointPlaneVertical(TwoPointPlaneVertical planeToCopy) : base(planeToCopy)
    {
        planeType = PlaneController.PlaneType.TwoPointPlaneVertical;
    }

    public override BasePlane Clone()
    {
        return new TwoPointPlaneVertical(this);
    }
}
