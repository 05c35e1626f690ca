/*
 * Plane data tagged with the ManualPlane type. The copy constructor and Clone build new instances
 * through BasePlane's copy constructor.
 */
using System;
using UnityEngine;

[Serializable]
public class ManualPlane : BasePlane
{
    public ManualPlane()
    {
        planeType = PlaneController.PlaneType.ManualPlane;
    }

    public ManualPlane(ManualPlane planeToCopy) : base(planeToCopy)
    {
        planeType = PlaneController.PlaneType.ManualPlane;
    }

    public override BasePlane Clone()
    {
        return new ManualPlane(this);
    }
}
