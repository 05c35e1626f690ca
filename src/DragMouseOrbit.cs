/*
 * Orbits this transform around target every frame using the mouse axes. Horizontal movement turns
 * it about world up and vertical movement about its own right axis, both scaled by
 * MouseSensitivity.
 */
using UnityEngine;

[AddComponentMenu("Camera-Control/Mouse drag Orbit with zoom")]
public class DragMouseOrbit : MonoBehaviour
{
    public Transform target;
    public float MouseSensitivity = 1.0f;
    public float HorizontalIncrement = 1.0f;
    public float VerticalIncrement = 1.0f;

    public void MoveHorizontal(float amount)
    {
        this.transform.RotateAround(target.position, Vector3.up, amount);
    }

    public void MoveVertical(float amount)
    {
        // The right axis is converted to world space on each call, so vertical orbit stays
        // relative to the current view.
        this.transform.RotateAround(target.position, this.transform.TransformDirection(Vector3.right), amount);
    }

    void Update()
    {
        MoveHorizontal(Input.GetAxis("Mouse X") * MouseSensitivity);
        MoveVertical(Input.GetAxis("Mouse Y") * MouseSensitivity);
    }
}
