/*
 * Splits a translate-rotate-scale matrix (positive scale) into its parts.
 */
using UnityEngine;

public static class Matrix4x4Extensions
{
    public static Vector3 ExtractScale(this Matrix4x4 matrix)
    {
        // Each of the first three columns is an axis scaled by its factor, so its length is that
        // scale: scale (2,1,1) gives column 0 length 2.
        return new Vector3(matrix.GetColumn(0).magnitude, matrix.GetColumn(1).magnitude, matrix.GetColumn(2).magnitude);
    }

    public static Vector3 ExtractTranslation(this Matrix4x4 matrix)
    {
        return new Vector3(matrix.m03, matrix.m13, matrix.m23);
    }

    public static Quaternion ExtractQuarternion(this Matrix4x4 matrix)
    {
        // Forward is column 2 and up is column 1.
        return Quaternion.LookRotation(matrix.GetColumn(2), matrix.GetColumn(1));
    }
}
