/*
 * Moves keyboard focus from this object's InputField to nextInput when Tab is pressed while this
 * field is focused.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TabToNext : MonoBehaviour
{
    InputField thisInput;

    public InputField nextInput;

    void Start()
    {
        thisInput = transform.GetComponent<InputField>();
    }

    // Update is called once per frame
    void Update()
    {
        if (thisInput.isFocused && nextInput != null && Input.GetKeyDown(KeyCode.Tab))
        {
           nextInput.Select();
        }
    }
}
