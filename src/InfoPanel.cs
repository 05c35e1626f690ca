using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a short message in the scene's info text and clears it after the given number of seconds.
/// </summary>
public class InfoPanel : MonoBehaviour
{
    // Seconds the message stays
    public enum InfoType
    {
        Three = 3
    }

    public Text textInfo;

    static InfoPanel instance;
    float clearTime = -1f;

    void Awake()
    {
        instance = this;
    }

    void Update()
    {
        if (clearTime >= 0f && Time.time >= clearTime)
        {
            textInfo.text = "";
            clearTime = -1f;
        }
    }

    // playSound is kept for the callers: this viewer plays no sounds.
    public static void ShowMessage(string message, float seconds = 5f, bool playSound = true)
    {
        if (instance != null)
        {
            instance.textInfo.text = message;
            instance.clearTime = Time.time + seconds;
        }
    }

    public static void ShowMessage(string message, InfoType type, bool playSound = true)
    {
        ShowMessage(message, (float)type, playSound);
    }
}
