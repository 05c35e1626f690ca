/*
 * Listens to every Unity log message from any thread and, for exceptions only, shows a popup with
 * the client version, the message and the stack trace.
 */
using UnityEngine;

/// <summary>
/// this is supposed to catch errors and prevent them from crashing the viewer but in practice that doesn't work
/// this just serves to display the error in a popup instead of crashing the viewer
/// </summary>
public class GlobalErrorHandler : MonoBehaviour
{
    /// <summary>
    /// Serialises handler calls, since logMessageReceivedThreaded can fire on several threads at
    /// once.
    /// </summary>
    readonly object lockObj = new object();
    void Awake()
    {
        Application.logMessageReceivedThreaded += HandleException;
        // Keeps this object across scene loads so the subscription stays active.
        DontDestroyOnLoad(gameObject);
    }

    void HandleException(string condition, string stackTrace, LogType type)
    {
        lock (lockObj)
        {
            if (type == LogType.Exception)
            {
                PopupMessageUI.ShowMessage("Untrapped Error!", "Client Version " + Application.version + "\n\n" + condition + "\n\n" + stackTrace);
            }
        }
    }
}
