/*
 * Holds an ordered list of CRS transform steps and applies it to points, directions or Unity
 * Transforms, either forward or in reverse. Transform walks TransformSteps first to last. It
 * switches on each step's Type tag and casts to the matching step class. ReverseTransform walks
 * last to first and applies each step's inverse, so the two undo each other step by step. The
 * vector overloads work in System.Numerics with quaternions built from degree angles, while the
 * Transform overloads change a Unity Transform in place through ModelMaths helpers. CopyTo and
 * IsEqualTo deal with the step list, and IsEqualTo also compares the id.
 */
using System;
using UnityEngine;
using Newtonsoft.Json;
public class CrsConversion
{
    /// <summary>
    /// Compared by IsEqualTo together with the steps; CopyTo leaves this field unchanged on the
    /// target.
    /// </summary>
    public long CrsConversionId;
    /// <summary>
    /// Order matters here because rotations, scales and translations do not commute, and every
    /// method in this class iterates the list directly; the constructor creates it so a new
    /// instance never starts with null.
    /// </summary>
    public CrsTransformStepList TransformSteps;
    public bool IsLocked;
    
    public long CrsIdFrom;
    public long CrsIdTo;
    public long SurveyId;

    public CrsConversion()
    {
        TransformSteps = new CrsTransformStepList();
    }
    
    /// <summary>
    /// Reverses the transform.
    /// </summary>
    /// <param name="vector"></param>
    /// <param name="rotateOnly"> Has no effect on euler transform and rotations</param>
    /// <returns></returns>
    public Vector3 ReverseTransform(Vector3 vector, bool rotateOnly = false)
    {
        // Works in System.Numerics so that Vector3.Transform can apply quaternion rotations, and
        // converts back to a Unity Vector3 at the end; an empty step list returns the input
        // unchanged.
        var result = new System.Numerics.Vector3(vector.x, vector.y, vector.z);
        
        // Walking backwards makes this the inverse of Transform: with steps [Translate (5,0,0),
        // Scale (2,2,2)], Transform maps (1,0,0) to (6,0,0) and then to (12,0,0), and this loop
        // first divides to get (6,0,0) and then subtracts to get back (1,0,0).
        for (int i = TransformSteps.Count - 1; i >= 0; i--)
        {
            CRSTransformStep step = TransformSteps[i];
            // Each case casts the step to the class its Type tag names, so a step whose Type
            // disagrees with its class throws InvalidCastException here.
            switch (step.Type)
            {
                case TransformStepType.RotateAboutX:
                    // Negating the angle undoes the forward rotation; Mathf.PI * angle / 180 turns
                    // degrees into the radians that CreateFromAxisAngle expects, so 90 becomes
                    // about 1.5708.
                    var qx = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(1, 0, 0), Mathf.PI * -((RotateAboutAxisTransformStep)step).Angle / 180);
                    result = System.Numerics.Vector3.Transform(result, qx);
                    break;
                case TransformStepType.RotateAboutY:
                    var qy = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(0, 1, 0), Mathf.PI * -((RotateAboutAxisTransformStep)step).Angle / 180);
                    result = System.Numerics.Vector3.Transform(result, qy);
                    break;
                case TransformStepType.RotateAboutZ:
                    var qz = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(0, 0, 1), Mathf.PI * -((RotateAboutAxisTransformStep)step).Angle / 180);
                    result = System.Numerics.Vector3.Transform(result, qz);
                    break;
                case TransformStepType.Scale:
                    // With rotateOnly the vector is treated as a direction, which scale must not
                    // affect; break only leaves the switch, and the loop moves on to the next
                    // step.
                    if (rotateOnly)
                    {
                        break;
                    }
                    // Component-wise division undoes the forward multiply; a zero scale component
                    // gives infinity or NaN under float arithmetic.
                    result.X /= ((ScaleTransformStep)step).Scale.x;
                    result.Y /= ((ScaleTransformStep)step).Scale.y;
                    result.Z /= ((ScaleTransformStep)step).Scale.z;
                    break;
                case TransformStepType.Translate:
                    if (rotateOnly)
                    {
                        break;
                    }
                    // Subtracting the translation undoes the forward add.
                    result.X += -((TranslateTransformStep)step).Translation.x;
                    result.Y += -((TranslateTransformStep)step).Translation.y;
                    result.Z += -((TranslateTransformStep)step).Translation.z;
                    break;
                case TransformStepType.Matrix:
                    var matrix = ((MatrixTransformStep)step).Matrix;
                    // An identity matrix changes nothing, and a matrix that is not a valid
                    // translation-rotation-scale cannot be split into parts, so in both cases the
                    // point passes through this step unchanged.
                    if (matrix.isIdentity || !matrix.ValidTRS())
                    {
                        break;
                    }

                    // The Extract helpers split the matrix into scale, translation and rotation,
                    // and the rotation is then read back as Unity Euler angles in degrees.
                    Vector3 scale = matrix.ExtractScale();
                    Vector3 translate = matrix.ExtractTranslation();
                    Quaternion q = matrix.ExtractQuarternion();
                    Vector3 euler = q.eulerAngles;
                
                    // Scale and translation are undone before the rotations, the reverse of
                    // Transform's Matrix case, which rotates first and then translates and scales.
                    if (!rotateOnly)
                    {
                        result.X /= scale.x;
                        result.Y /= scale.y;
                        result.Z /= scale.z;
                    
                        result.X += -translate.x;
                        result.Y += -translate.y;
                        result.Z += -translate.z;
                    }

                    // The rotations are undone in Z, Y, X order with negated angles, which
                    // reverses the X, Y, Z order Transform uses for the same matrix.
                    var qz1 = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(0, 0, 1), Mathf.PI * -euler.z / 180);
                    result = System.Numerics.Vector3.Transform(result, qz1);
                
                    var qy1 = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(0, 1, 0), Mathf.PI * -euler.y / 180);
                    result = System.Numerics.Vector3.Transform(result, qy1);
                
                    var qx1 = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(1, 0, 0), Mathf.PI * -euler.x / 180);
                    result = System.Numerics.Vector3.Transform(result, qx1);
                
                    break;
                case TransformStepType.EulerXYZRightHanded:
                    // The forward path turns about X, then Y, then Z, so this undoes Z first, then
                    // Y, then X, each by the negated angle. Example: with Rotation (0,0,90),
                    // Transform sends (1,0,0) to (0,1,0), and these turns bring it back to
                    // (1,0,0).
                    var qeZ = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(0, 0, 1), -Mathf.PI *
                        ((EulerXYZRightHandedTransformStep)step).Rotation.z / 180);
                    result = System.Numerics.Vector3.Transform(result, qeZ);

                    var qeY = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(0, 1, 0), -Mathf.PI *
                        ((EulerXYZRightHandedTransformStep)step).Rotation.y / 180);
                    result = System.Numerics.Vector3.Transform(result, qeY);

                    var qeX = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(1, 0, 0), -Mathf.PI *
                        ((EulerXYZRightHandedTransformStep)step).Rotation.x / 180);
                    result = System.Numerics.Vector3.Transform(result, qeX);
                    break;
            }
        }

        return new Vector3(result.X, result.Y, result.Z);
    }

    /// <summary>
    /// Two conversions are equal when they have the same CrsConversionId and step lists that match
    /// step for step in order; IsLocked, CrsIdFrom, CrsIdTo and SurveyId are not compared. The
    /// other conversion must not be null.
    /// </summary>
    internal bool IsEqualTo(CrsConversion other)
    {
        return this.CrsConversionId == other.CrsConversionId && this.TransformSteps.IsEqualTo(other.TransformSteps);
    }

    /// <summary>
    /// Copies this Conversion into the supplied conversion. It's steps are cloned.
    /// </summary>
    /// <param name="conversion"></param>
    public void CopyTo(CrsConversion conversion)
    {
        // Only the steps are copied, and the target's id, lock flag and other ids keep their
        // values; a target with no list gets a fresh one so the Clear and Add below always have a
        // list to work on.
        if (conversion.TransformSteps == null)
        {
            conversion.TransformSteps = new CrsTransformStepList();
        }
        // Clearing first makes the copied steps replace the target's list rather than append to
        // it, and adding each step's Copy means later edits to one conversion's step objects do
        // not reach the other.
        conversion.TransformSteps.Clear();
        foreach (CRSTransformStep item in TransformSteps)
        {
            conversion.TransformSteps.Add(item.Copy());
        }
    }

    /// <summary>
    /// Transform a model space vector in CRS space to world space
    /// </summary>
    /// <param name="vector"></param>
    /// <returns></returns>
    public Vector3 Transform(Vector3 vector, bool rotateOnly = false)
    {
        // Applies the steps first to last; with rotateOnly the input is treated as a direction and
        // only the rotation parts act on it. An empty list returns the input unchanged.
        var result = new System.Numerics.Vector3(vector.x, vector.y, vector.z);
        foreach (CRSTransformStep step in TransformSteps)
        {
            switch (step.Type)
            {
                case TransformStepType.RotateAboutX:
                    // The degree angle is turned into radians as in ReverseTransform but keeps its
                    // sign, and Vector3.Transform rotates the running result by the quaternion.
                    var qx = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(1, 0, 0), Mathf.PI * ((RotateAboutAxisTransformStep)step).Angle / 180);
                    result = System.Numerics.Vector3.Transform(result, qx);
                    break;
                case TransformStepType.RotateAboutY:
                    var qy = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(0, 1, 0), Mathf.PI * ((RotateAboutAxisTransformStep)step).Angle / 180);
                    result = System.Numerics.Vector3.Transform(result, qy);
                    break;
                case TransformStepType.RotateAboutZ:
                    var qz = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(0, 0, 1), Mathf.PI * ((RotateAboutAxisTransformStep)step).Angle / 180);
                    result = System.Numerics.Vector3.Transform(result, qz);
                    break;
                case TransformStepType.Scale:
                    // continue jumps straight to the next step; nothing follows the switch in the
                    // loop body, so this has the same effect as the break used in the other cases.
                    if (rotateOnly)
                    {
                        continue;
                    }
                    // Example: Scale (2,2,2) turns (1,3,0) into (2,6,0).
                    result.X *= ((ScaleTransformStep)step).Scale.x;
                    result.Y *= ((ScaleTransformStep)step).Scale.y;
                    result.Z *= ((ScaleTransformStep)step).Scale.z;
                    break;
                case TransformStepType.Translate:
                    if (rotateOnly)
                    {
                        break;
                    }
                    result.X += ((TranslateTransformStep)step).Translation.x;
                    result.Y += ((TranslateTransformStep)step).Translation.y;
                    result.Z += ((TranslateTransformStep)step).Translation.z;
                    break;
                case TransformStepType.Matrix:
                    var matrix = ((MatrixTransformStep)step).Matrix;
                    // Identity and non-TRS matrices are passed over, matching the skip in
                    // ReverseTransform.
                    if (!matrix.isIdentity && matrix.ValidTRS())
                    {
                        Vector3 scale = matrix.ExtractScale();
                        Vector3 translate = matrix.ExtractTranslation();
                        Quaternion q = matrix.ExtractQuarternion();
                        Vector3 euler = q.eulerAngles;
                        
                        // The rotation taken from the matrix is applied as three axis turns in X,
                        // Y, Z order, using the Euler angles in degrees.
                        var qx1 = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(1, 0, 0), Mathf.PI * euler.x / 180);
                        result = System.Numerics.Vector3.Transform(result, qx1);
                
                        var qy1 = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(0, 1, 0), Mathf.PI * euler.y / 180);
                        result = System.Numerics.Vector3.Transform(result, qy1);
                
                        var qz1 = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(0, 0, 1), Mathf.PI * euler.z / 180);
                        result = System.Numerics.Vector3.Transform(result, qz1);

                        // After the rotation, the translation is added and then the whole result
                        // is multiplied by the scale, so the result is (r + t) * s;
                        // ReverseTransform divides by s and then subtracts t, which gives back r.
                        if (!rotateOnly)
                        {
                            result.X += translate.x;
                            result.Y += translate.y;
                            result.Z += translate.z;
                            result.X *= scale.x;
                            result.Y *= scale.y;
                            result.Z *= scale.z;
                        }
                    }
                    break;
                case TransformStepType.EulerXYZRightHanded:
                    // Turns about X, then Y, then Z by the step's degree angles, with each turn
                    // applied to the result of the one before.
                    var qeX = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(1, 0, 0), Mathf.PI *
                        ((EulerXYZRightHandedTransformStep)step).Rotation.x / 180);
                    result = System.Numerics.Vector3.Transform(result, qeX);

                    var qeY = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(0, 1, 0), Mathf.PI *
                        ((EulerXYZRightHandedTransformStep)step).Rotation.y / 180);
                    result = System.Numerics.Vector3.Transform(result, qeY);

                    var qeZ = System.Numerics.Quaternion.CreateFromAxisAngle(new System.Numerics.Vector3(0, 0, 1), Mathf.PI *
                        ((EulerXYZRightHandedTransformStep)step).Rotation.z / 180);
                    result = System.Numerics.Vector3.Transform(result, qeZ);
                    break;
            }
        }

        return new Vector3(result.X, result.Y, result.Z);
    }

    /// <summary>
    /// Given an object in all space, it will transform that object based on this conversion.
    /// Model space coordinates are used and the result is in Unity space.
    /// Experimental attempt
    /// </summary>
    /// <param name="transform"></param>
    public void Transform(Transform transform)
    {
        // Applies the same steps first to last directly to a Unity Transform, changing it in
        // place. Axis rotations turn the object about the world origin, while scale, translation
        // and Euler steps go through ModelMaths helpers that take model-space values.
        foreach (CRSTransformStep step in TransformSteps)
        {
            switch (step.Type)
            {
                case TransformStepType.RotateAboutX:
                    // ModelMaths.ModelToUnityEulerRotation converts the model-space axis to Unity
                    // space, and RotateAround then turns the object by Angle degrees about that
                    // axis through Vector3.zero.
                    transform.RotateAround(Vector3.zero, ModelMaths.ModelToUnityEulerRotation(new Vector3(1,0,0)),
                        ((RotateAboutAxisTransformStep)step).Angle);
                    break;
                case TransformStepType.RotateAboutY:
                    transform.RotateAround(Vector3.zero, ModelMaths.ModelToUnityEulerRotation(new Vector3(0, 1, 0)),
                        ((RotateAboutAxisTransformStep)step).Angle);
                    break;
                case TransformStepType.RotateAboutZ:
                    transform.RotateAround(Vector3.zero, ModelMaths.ModelToUnityEulerRotation(new Vector3(0, 0, 1)),
                        ((RotateAboutAxisTransformStep)step).Angle);
                    break;
                case TransformStepType.Scale:
                    ModelMaths.ScaleGameObjectInModelSpace(transform,
                                ((ScaleTransformStep)step).Scale);
                    break;
                case TransformStepType.Translate:
                    ModelMaths.TranslateGameObjectInModelSpace(transform, ((TranslateTransformStep)step).Translation);
                    break;
                case TransformStepType.Matrix:
                    var matrix = ((MatrixTransformStep)step).Matrix;
                    // A usable matrix is applied as rotation, then translation, then scale, the
                    // same order as the Matrix case of the vector overload.
                    if (!matrix.isIdentity && matrix.ValidTRS())
                    {
                        Vector3 scale = matrix.ExtractScale();
                        Vector3 translate = matrix.ExtractTranslation();
                        Quaternion rotate = matrix.ExtractQuarternion();
                        Vector3 euler = rotate.eulerAngles;
                        
                        ModelMaths.RotateGameObjectWithEulerXYZRightHandedInModelSpace(transform, euler);
                        ModelMaths.TranslateGameObjectInModelSpace(transform, translate);
                        ModelMaths.ScaleGameObjectInModelSpace(transform, scale);
                    }
                    break;
                case TransformStepType.EulerXYZRightHanded:
                    ModelMaths.RotateGameObjectWithEulerXYZRightHandedInModelSpace(transform, ((EulerXYZRightHandedTransformStep)step).Rotation);
                    break;
            }
        }
    }

    /// <summary>
    /// Takes 1/x for each component and is used to undo a scale; for example (2,4,0.5) becomes
    /// (0.5,0.25,2), and a zero component gives infinity.
    /// </summary>
    private Vector3 Reciprocal(Vector3 vector)
    {
        return new Vector3(1f/ vector.x, 1f / vector.y, 1f / vector.z);
    }
    
    /// <summary>
    /// Given an object in all space, it will reverse transform that object based on this conversion.
    /// Model space coordinates are used and the result is in Unity space.
    /// Experimental attempt
    /// </summary>
    /// <param name="transform"></param>
    public void ReverseTransform(Transform transform)
    {
        // Undoes the steps last to first on the Transform, in place.
        for (int i = TransformSteps.Count - 1; i >= 0; i--)
        {
            CRSTransformStep step = TransformSteps[i];
            switch (step.Type)
            {
                case TransformStepType.RotateAboutX:
                    // Rotate with Space.World turns the object about world axes; the angle is
                    // negated before the model-to-Unity conversion so that the forward rotation is
                    // undone.
                    transform.Rotate(ModelMaths.ModelToUnityEulerRotation(new Vector3(-((RotateAboutAxisTransformStep)step).Angle, 0, 0)), Space.World);
                    break;
                case TransformStepType.RotateAboutY:
                    transform.Rotate(ModelMaths.ModelToUnityEulerRotation(new Vector3(0, -((RotateAboutAxisTransformStep)step).Angle, 0)), Space.World);
                    break;
                case TransformStepType.RotateAboutZ:
                    transform.Rotate(ModelMaths.ModelToUnityEulerRotation(new Vector3(0, 0, -((RotateAboutAxisTransformStep)step).Angle)), Space.World);
                    break;
                case TransformStepType.Scale:
                    ModelMaths.ScaleGameObjectInModelSpace(transform,
                                Reciprocal(((ScaleTransformStep)step).Scale));
                    break;
                case TransformStepType.Translate:
                    // Moving by the negated vector undoes the forward translate.
                    ModelMaths.TranslateGameObjectInModelSpace(transform,
                        -((TranslateTransformStep)step).Translation);
                    break;
                case TransformStepType.Matrix:
                    var matrix = ((MatrixTransformStep)step).Matrix;
                    // For identity or non-TRS matrices, continue moves on to the next step, the
                    // same skip the vector version makes.
                    if (matrix.isIdentity || !matrix.ValidTRS())
                    {
                        continue;
                    }
                    
                    Vector3 scale = matrix.ExtractScale();
                    Vector3 translate = matrix.ExtractTranslation();
                    Quaternion rotate = matrix.ExtractQuarternion();
                    Vector3 euler = rotate.eulerAngles;
                    
                    // Scale and translation are undone first. The rotation is then undone axis by
                    // axis in Z, Y, X order, each turn negated after conversion to Unity space,
                    // mirroring the vector ReverseTransform.
                    ModelMaths.ScaleGameObjectInModelSpace(transform, Reciprocal(scale));
                    ModelMaths.TranslateGameObjectInModelSpace(transform,-translate);
                    Vector3 matrixEulerX = new Vector3(euler.x, 0, 0);
                    Vector3 matrixEulerY = new Vector3(0, euler.y, 0);
                    Vector3 matrixEulerZ = new Vector3(0, 0, euler.z);
                    transform.Rotate(-ModelMaths.ModelToUnityEulerRotation(matrixEulerZ),Space.World);
                    transform.Rotate(-ModelMaths.ModelToUnityEulerRotation(matrixEulerY), Space.World);
                    transform.Rotate(-ModelMaths.ModelToUnityEulerRotation(matrixEulerX),Space.World);
                    
                    break;
                case TransformStepType.EulerXYZRightHanded:
                    // The Euler rotation is split into single-axis vectors so each axis can be
                    // undone on its own; Z goes first, which reverses the X, Y, Z order of the
                    // forward rotation.
                    var eulerX = new Vector3(((EulerXYZRightHandedTransformStep)step).Rotation.x, 0, 0);
                    var eulerY = new Vector3(0, ((EulerXYZRightHandedTransformStep)step).Rotation.y, 0);
                    var eulerZ = new Vector3(0, 0, ((EulerXYZRightHandedTransformStep)step).Rotation.z);
                    transform.Rotate(-ModelMaths.ModelToUnityEulerRotation(eulerZ), Space.World);
                    transform.Rotate(-ModelMaths.ModelToUnityEulerRotation(eulerY), Space.World);
                    transform.Rotate(-ModelMaths.ModelToUnityEulerRotation(eulerX), Space.World);
                    break;
            }
        }
    }
}
