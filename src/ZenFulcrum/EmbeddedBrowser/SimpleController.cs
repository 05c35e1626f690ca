/*
 * Keeps a URL input field in step with a browser. When the navigation state changes, the field
 * shows the browser's URL unless the user is typing in it. When editing ends with Return or keypad
 * Enter held, the typed text becomes the browser's URL; ending it any other way, such as clicking
 * elsewhere, puts the current URL back.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ZenFulcrum.EmbeddedBrowser
{
    /// <summary>
    /// Basic example of a controller for a simple browser that takes up the whole screen.
    /// Task bar contains URL bar and some basic controls.
    /// </summary>
    [RequireComponent(typeof(Browser))]
    public class SimpleController : MonoBehaviour
    {
        Browser browser;

        //Some references to children we look up in the editor.
        public InputField urlInput;


        public void Start()
        {
            browser = GetComponent<Browser>();

            browser.onNavStateChange += () =>
            {
                if (!urlInput.isFocused)
                {
                    urlInput.text = browser.Url;
                }
            };

            urlInput.onEndEdit.AddListener((v) => 
            {
                // onEndEdit also fires when focus is lost, so the key state tells a submit apart
                // from a cancel.
                if (Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter))
                {
                    urlInput.DeactivateInputField();
                    GoToURLInput();
                    return;
                }
                urlInput.text = browser.Url;
            });
        }

        public void GoToURLInput()
        {
            // The URL is set exactly as typed; no scheme or search handling is added here.
            browser.Url = urlInput.text;
        }

    }
}
