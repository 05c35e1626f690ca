// Stand-in for the DebugExtension asset: its debug drawing is not visible here, so it draws nothing.
using UnityEngine;

public static class DebugExtension
{
    public static void DebugPoint(Vector3 position, Color color, float scale = 1.0f, float duration = 0, bool depthTest = true)
    {
    }

    public static void DebugArrow(Vector3 position, Vector3 direction, float duration = 0, bool depthTest = true)
    {
    }
}
