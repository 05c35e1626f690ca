/*
 * Stores camera pose and projection settings for a view. New instances start orthographic, with
 * the vectors and floats at zero.
 */
using UnityEngine;

public class ViewState
{
    public Vector3 CameraPosition;
    public Vector3 CameraRotation;
    public float OrthographicCameraSize;
    public Vector3 CentreOfRotation;
    public bool IsCameraOrthographic;
    public float NormalMix;

    public ViewState()
    {
        IsCameraOrthographic = true;
    }
}
