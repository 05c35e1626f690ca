using UnityEngine;
using UnityEngine.UI;

public static class UiUtils
{
    /// <summary>
    /// Makes a button clickable or not, and dims its label while it is not.
    /// </summary>
    public static void EnableButton(Button button, bool enable)
    {
        button.interactable = enable;
        foreach (Text text in button.gameObject.GetComponentsInChildren<Text>())
        {
            text.color = new Color(text.color.r, text.color.g, text.color.b, enable ? 1f : 0.5f);
        }
    }
}
