/*
 * Shows Application.version in a text field at start, shortening "dirty" to "d", so "1.4.0-dirty"
 * displays as "1.4.0-d".
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Displays the application version
/// </summary>
public class GetVersion : MonoBehaviour
{
    public Text version;

    // Start is called before the first frame update
    void Start()
    {
        version.text = Application.version.Replace("dirty", "d");
    }

    // Update is called once per frame
    void Update()
    {
    }
}
