// Stand-in for the HSVPicker asset's ColorPicker: holds the current colour and raises
// onColourChanged when it is set; its hex field (RRGGBBAA) shows the colour and sets it when edited,
// as the picker's own controls do.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ColorPicker : MonoBehaviour
{
    public class ColorChangedEvent : UnityEvent<Color>
    {
    }

    private Color currentColor = Color.white;

    public ColorChangedEvent onColourChanged = new ColorChangedEvent();
    public InputField Hex;

    public Color CurrentColor
    {
        get { return currentColor; }
        set
        {
            currentColor = value;
            if (Hex != null)
                Hex.text = ColorUtility.ToHtmlStringRGBA(value);
            onColourChanged.Invoke(value);
        }
    }

    void Awake()
    {
        if (Hex != null)
            Hex.onEndEdit.AddListener(OnHexEdited);
    }

    void OnHexEdited(string hex)
    {
        if (ColorUtility.TryParseHtmlString("#" + hex, out Color colour))
            CurrentColor = colour;
    }
}
