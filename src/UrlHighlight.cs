/*
 * Mouse hover over this object's collider recolours the linked text and shows a custom cursor;
 * leaving the object restores the normal colour and the default cursor.
 */
using UnityEngine;
using UnityEngine.UI;

public class UrlHighlight : MonoBehaviour
{
    public Text annotationText;
    public Color highlightColor;
    public Color normalColor;
    public Texture2D cursorClick;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
    public void OnMouseEnter()
    {
        annotationText.color = highlightColor;
        CursorMode cursorMode = CursorMode.Auto;
        // The hotspot is the pixel offset from the texture's top-left corner that acts as the
        // click point.
        Vector2 hotSpot = Vector2.zero;
        hotSpot.x = 14;
        hotSpot.y = 6;
        Cursor.SetCursor(cursorClick, hotSpot, cursorMode);
    }

    public void OnMouseExit()
    {
        annotationText.color = normalColor;
        CursorMode cursorMode = CursorMode.Auto;
        Vector2 hotSpot = Vector2.zero;
        // A null texture returns the system default cursor.
        Cursor.SetCursor(null, hotSpot, cursorMode);
    }
}
