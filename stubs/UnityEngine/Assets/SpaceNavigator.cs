// Stand-in for the SpaceNavigator driver asset: no 3D mouse is attached, so the device never moves.
using UnityEngine;

namespace SpaceNavigatorDriver
{
    public static class SpaceNavigator
    {
        public static Vector3 Translation => Vector3.zero;
        public static Quaternion Rotation => Quaternion.identity;
    }
}

// The driver's angle extensions on a rotation, in radians.
public static class QuaternionExtensions
{
    public static float Yaw(this Quaternion q)
    {
        return (float)System.Math.Atan2(2 * q.y * q.w - 2 * q.x * q.z, 1 - 2 * q.y * q.y - 2 * q.z * q.z);
    }

    public static float Pitch(this Quaternion q)
    {
        return (float)System.Math.Atan2(2 * q.x * q.w - 2 * q.y * q.z, 1 - 2 * q.x * q.x - 2 * q.z * q.z);
    }
}
