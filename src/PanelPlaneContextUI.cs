using UnityEngine;
using UnityEngine.UI;

public class PanelPlaneContextUI : MonoBehaviour {

    
    public GameObject PanelContext;

    // Update is called once per frame
    void Update () {
        
    }

}
