/*
 * Empty component whose Start and Update callbacks do nothing.
 */
using UnityEngine;

public class TestCompression : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
