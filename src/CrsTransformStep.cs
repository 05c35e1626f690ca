/*
 * Defines the step types a CRS conversion is built from, an editor row for Euler steps, and the
 * list that holds the steps in order. Each step class sets its Type tag in its constructor, and
 * CrsConversion switches on that tag to cast and apply the step, so the tag and the class must
 * agree. Every concrete step overrides Copy to build a new instance with the same values and
 * IsEqualTo to compare values with a step of the same class; the base versions throw. The list
 * compares steps pairwise in order and checks Type before calling IsEqualTo, so that override's
 * cast matches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;

public class CRSTransformStep
{
    /// <summary>
    /// Selects both the case in CrsConversion's switches and the cast made there.
    /// </summary>
    public TransformStepType Type;

    public virtual CRSTransformStep Copy()
    {
        throw new NotImplementedException();
    }

    public virtual bool IsEqualTo(CRSTransformStep other)
    {
        throw new NotImplementedException();
    }
}

public class RotateAboutAxisTransformStep : CRSTransformStep
{
    public float Angle;

    /// <summary>
    /// One class serves all three axes, so the axis comes in as the Type; Angle is in degrees and
    /// is converted to radians where it is applied.
    /// </summary>
    public RotateAboutAxisTransformStep(TransformStepType type)
    {
        Type = type;
    }

    public override string ToString()
    {
        switch (Type)
        {
            case TransformStepType.RotateAboutX:
                return "Rotate X " + Angle;
            case TransformStepType.RotateAboutY:
                return "Rotate Y " + Angle;
            case TransformStepType.RotateAboutZ:
                return "Rotate Z " + Angle;
        }

        // Any other Type falls back to the bare angle.
        return Angle.ToString();
    }

    public override CRSTransformStep Copy()
    {
        return (new RotateAboutAxisTransformStep(this.Type) {Angle = this.Angle});
    }

    public override bool IsEqualTo(CRSTransformStep other)
    {
        // Only the angle is compared, because CrsTransformStepList.IsEqualTo checks the axis
        // through Type before calling this; passing a step of another class makes the cast throw.
        return Angle == ((RotateAboutAxisTransformStep)other).Angle;
    }
}

public class ScaleTransformStep : CRSTransformStep
{
    public Vector3 Scale;

    public ScaleTransformStep()
    {
        Type = TransformStepType.Scale;
    }

    public override string ToString()
    {
        return "Scale " + Scale;
    }

    public override CRSTransformStep Copy()
    {
        return (new ScaleTransformStep()
            {Scale = new Vector3(Scale.x, Scale.y, Scale.z)});
    }

    public override bool IsEqualTo(CRSTransformStep other)
    {
        // Unity's Vector3 == treats vectors that differ by only a tiny amount as equal.
        return Scale == ((ScaleTransformStep)other).Scale;
    }
}

public class TranslateTransformStep : CRSTransformStep
{
    public Vector3 Translation;

    public TranslateTransformStep()
    {
        Type = TransformStepType.Translate;
    }

    public override string ToString()
    {
        return "Translate " + Translation;
    }

    public override CRSTransformStep Copy()
    {
        return (new TranslateTransformStep()
            {Translation = new Vector3(Translation.x, Translation.y, Translation.z)});
    }

    public override bool IsEqualTo(CRSTransformStep other)
    {
        return Translation == ((TranslateTransformStep)other).Translation;
    }
}

public class MatrixTransformStep : CRSTransformStep
{
    public Matrix4x4 Matrix;
    
    public MatrixTransformStep()
    {
        // A new Matrix4x4() has all sixteen entries set to zero, not the identity.
        Matrix = new Matrix4x4();
        Type = TransformStepType.Matrix;
    }

    public override string ToString()
    {
        return "Matrix " + Matrix;
    }

    public override bool IsEqualTo(CRSTransformStep other)
    {
        return Matrix == ((MatrixTransformStep)other).Matrix;
    }

    public override CRSTransformStep Copy()
    {
        return new MatrixTransformStep()
        {
            Matrix = new Matrix4x4()
            {
                m00 = this.Matrix.m00,
                m01 = this.Matrix.m01,
                m02 = this.Matrix.m02,
                m03 = this.Matrix.m03,
                m10 = this.Matrix.m10,
                m11 = this.Matrix.m11,
                m12 = this.Matrix.m12,
                m13 = this.Matrix.m13,
                m20 = this.Matrix.m20,
                m21 = this.Matrix.m21,
                m22 = this.Matrix.m22,
                m23 = this.Matrix.m23,
                m30 = this.Matrix.m30,
                m31 = this.Matrix.m31,
                m32 = this.Matrix.m32,
                m33 = this.Matrix.m33,
            },
        };
    }
}

public class EulerXYZRightHandedTransformStep : CRSTransformStep
{
    public Vector3 Rotation;

    public EulerXYZRightHandedTransformStep()
    {
        Type = TransformStepType.EulerXYZRightHanded;
    }

    public override string ToString()
    {
        return "Euler " + Rotation;
    }

    public override CRSTransformStep Copy()
    {
        return (new EulerXYZRightHandedTransformStep()
            {Rotation = new Vector3(Rotation.x, Rotation.y, Rotation.z)});
    }

    public override bool IsEqualTo(CRSTransformStep other)
    {
        return Rotation == ((EulerXYZRightHandedTransformStep)other).Rotation;
    }
}

public class CrsTransformStepEulerUi : CrsTransformStepUi
{
    public InputField inputEuler;

    public CrsTransformStepEulerUi()
    {
        Type = TransformStepType.EulerXYZRightHanded;
    }

    /// <summary>
    /// A null result means the field's text did not parse as a vector.
    /// </summary>
    public override CRSTransformStep GetStep()
    {
        if (VectorUtil.TryParse(inputEuler.text, out Vector3 vector))
        {
            return (new EulerXYZRightHandedTransformStep()
            {
                Rotation = vector
            });
        }

        return null;
    }

    public override void SetStep(CRSTransformStep step)
    {
        // The cast requires an EulerXYZRightHandedTransformStep.
        inputEuler.text = VectorToString(((EulerXYZRightHandedTransformStep)step).Rotation);
    }

    protected override void UpdateEditable()
    {
        inputEuler.enabled = IsEditable;
    }
}

/// <summary>
/// Json.NET serializes and deserializes this list through CrsStepListConverter.
/// </summary>
[JsonConverter(typeof(CrsStepListConverter))]
public class CrsTransformStepList : List<CRSTransformStep>
{
    public CrsTransformStepList() : base()
    {
        // noop
    }

    public CrsTransformStepList(IEnumerable<CRSTransformStep> collection) : base(collection)
    {
        // noop
    }

    public bool IsEqualTo(CrsTransformStepList other)
    {
        // Order matters: [RotateX 90] and [RotateY 90] fail the Type check even though their
        // angles match, and the same steps in a different order compare unequal.
        if (Count != other.Count)
        {
            return false;
        }

        for (int i = 0; i < Count; i++)
        {
            if (this[i].Type != other[i].Type)
            {
                return false;
            }
            if(!this[i].IsEqualTo(other[i]))
            {
                return false;
            }
        }

        return true;
    }
}
