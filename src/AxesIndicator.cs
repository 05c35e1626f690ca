/*
 * Each LateUpdate, after the camera has moved, places this object at the centre of myCamera's
 * view, one unit in front of the camera.
 */
using UnityEngine;

public class AxesIndicator : MonoBehaviour
{
    public Camera myCamera;

  // Start is called before the first frame update
  void Start()
    {
        
    }

    // Update is called once per frame
    void LateUpdate()
    {
        var viewportCentre = new Vector3(0.5f, 0.5f, 1); 
        var viewCentreInWorld = myCamera.ViewportToWorldPoint(viewportCentre);
        this.transform.position = viewCentreInWorld;
    }
}
