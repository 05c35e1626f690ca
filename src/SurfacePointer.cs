using UnityEngine;

public class SurfacePointer : MonoBehaviour
{
    // Update is called once per frame
    void Update()
    {
        // create ray from the camera and passing through the mouse position:
        Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);

        // only the Models layer is hit
        int mask  = LayerMask.GetMask("Models");

        // find where ray intersects the following
        RaycastHit hit;
        if (Physics.Raycast(ray, out hit, float.MaxValue, mask))
        {
            // position this object where the ray hits:
            this.transform.position = hit.point;
            // make the object's forward vector face into the surface,
            // against the surface's normal:
            this.transform.forward = -hit.normal;
        }
    }
}
