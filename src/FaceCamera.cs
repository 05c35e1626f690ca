/*
 * Turns the object toward the main camera every frame, then adds a fixed 90 degree local rotation
 * about each axis on top of that.
 */
using UnityEngine;

public class FaceCamera : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        transform.LookAt(Camera.main.transform.position);
        transform.Rotate(new Vector3(90f, 90f, 90f));
    }
}
