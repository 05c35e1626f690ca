using UnityEngine;

/// <summary>
/// Saves power by dropping the frame rate when there has been no input for a while; any input
/// restores NormalFrameRate. While Enabled is false (e.g. when the camera follows a path) the
/// normal rate is always used.
/// </summary>
public class PowerController : MonoBehaviour
{
    public int IdleFrameRate = 10;
    public float IdleSeconds = 2f;

    int normalFrameRate = 60;
    float lastInputTime;
    Vector3 lastMousePosition;

    public bool Enabled { get; set; } = true;

    public int NormalFrameRate
    {
        get { return normalFrameRate; }
        set
        {
            normalFrameRate = value;
            lastInputTime = Time.time;
            Application.targetFrameRate = value;
        }
    }

    void Update()
    {
        if (!Enabled || Input.anyKey || Input.mousePosition != lastMousePosition || Input.GetAxis("Mouse ScrollWheel") != 0f)
        {
            lastInputTime = Time.time;
        }
        lastMousePosition = Input.mousePosition;
        Application.targetFrameRate = Time.time - lastInputTime > IdleSeconds ? IdleFrameRate : normalFrameRate;
    }
}
