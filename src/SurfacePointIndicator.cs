using UnityEngine;

/// <summary>
/// A coloured marker that follows the model's surface under the pointer (as SurfacePointer does).
/// </summary>
public class SurfacePointIndicator : MonoBehaviour
{
    public void SetColour(Color colour)
    {
        foreach (Renderer renderer in gameObject.GetComponentsInChildren<Renderer>())
        {
            renderer.material.color = colour;
        }
    }

    void Update()
    {
        Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
        RaycastHit hit;
        if (Physics.Raycast(ray, out hit, float.MaxValue, LayerMask.GetMask("Models")))
        {
            transform.position = hit.point;
            transform.forward = -hit.normal;
        }
    }
}
