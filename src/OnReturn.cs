using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

/// <summary>
/// This script is designed to trigger an event when the ENTER/RETURN key 
/// is pressed within the attached Input Field.
/// </summary>
public class OnReturn : MonoBehaviour
{
    public UnityEvent OnReturnPressed;

    // Use this for initialization
    void Start()
    {
        InputField input = transform.GetComponent<InputField>();

        if (input != null)
        {
            input.onEndEdit.AddListener(OnEndEdit);
        }
    }

    public void OnEndEdit(string text)
	{
		if (Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Return))
		{
            OnReturnPressed.Invoke();
        }
	}
}
