// Stand-in for the HSVPicker asset's ColorPicker: holds the current colour and raises
// onColourChanged when it is set.
using UnityEngine;
using UnityEngine.Events;

public class ColorPicker : MonoBehaviour
{
    public class ColorChangedEvent : UnityEvent<Color>
    {
    }

    private Color currentColor = Color.white;

    public ColorChangedEvent onColourChanged = new ColorChangedEvent();

    public Color CurrentColor
    {
        get { return currentColor; }
        set
        {
            currentColor = value;
            onColourChanged.Invoke(value);
        }
    }
}
