/*
 * Reads vectors typed as "x , y , z" (as CrsTransformStepUi.VectorToString writes them, in the
 * current culture); plain commas also separate the parts when the decimal separator is a point.
 */
using System;
using System.Globalization;
using UnityEngine;

public static class VectorUtil
{
    public static bool TryParse(string text, out Vector3 vector)
    {
        bool parsed = TryParse(text, 3, out float[] values);
        vector = parsed ? new Vector3(values[0], values[1], values[2]) : Vector3.zero;
        return parsed;
    }

    public static bool TryParse(string text, out Vector4 vector)
    {
        bool parsed = TryParse(text, 4, out float[] values);
        vector = parsed ? new Vector4(values[0], values[1], values[2], values[3]) : Vector4.zero;
        return parsed;
    }

    static bool TryParse(string text, int count, out float[] values)
    {
        values = new float[count];
        if (text == null)
        {
            return false;
        }

        string[] parts = text.Split(new[] { " , " }, StringSplitOptions.None);
        if (parts.Length != count)
        {
            parts = text.Split(',');
        }
        if (parts.Length != count)
        {
            return false;
        }

        for (int i = 0; i < count; i++)
        {
            if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.CurrentCulture, out values[i]))
            {
                return false;
            }
        }
        return true;
    }
}
