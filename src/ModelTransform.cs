/*
 * Plain container for rotation, translation and scale vectors plus a Matrix4x4; nothing here keeps
 * them consistent.
 */
using UnityEngine;
public class ModelTransform
{
    public Vector3 ModelRotationEulerXYZRightHanded;
    public Vector3 ModelTranslation;
    public Vector3 ModelScale;
    public Matrix4x4 TransformMatrix;

}
