/*
 * Popup that flashes red when positioned and fades back to white a quarter second later. Escape or
 * OnClose destroys it, OnCopy puts the title and message on the clipboard, and ShowMessage only
 * publishes a TextMessage on the hub.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using PubSub;

public class PopupMessageUI : MonoBehaviour
{
    public GameObject panelPopup;
    public Text textTitle;

    public Text textMessage;

    public GameObject image;

    DateTime timeColoured = DateTime.Now;
    TimeSpan TimeToShowColour = new TimeSpan(0, 0, 0, 0, 250);
    bool colourDone = false;

    public void OnClose()
    {
        Destroy(panelPopup);
    }

    private void Update()
    {
        // colourDone limits the fade to once, and because timeColoured starts at creation, the
        // fade runs even without SetPositionAndColour.
        if (DateTime.Now - timeColoured > TimeToShowColour && !colourDone)
        {
            colourDone = true;
            GetComponent<Image>().CrossFadeColor(new Color(1f, 1f, 1f), 0.5f, true, true);
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            OnClose();
        }

    }

    public void SetPositionAndColour(Vector2 pos)
    {
        // The position is set only when the popup sits under a Canvas.
        if (GetComponentInParent<Canvas>() != null)
        {
            GetComponent<RectTransform>().position = pos;
        }

        GetComponent<Image>().CrossFadeColor(Color.red, 0.1f, true, true);
  
        timeColoured = DateTime.Now;
    }

    public void OnCopy()
    {
        GUIUtility.systemCopyBuffer = textTitle.text+"\n\n"+textMessage.text;
    }

    public static void ShowMessage(string from, string message, TextMessageType type = TextMessageType.None)
    {
        Hub.Default.Publish(new TextMessage() { From = from, Text = message,TextMessageType=type });
    }

}
