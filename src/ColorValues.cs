/// <summary>
/// Channels a colour picker can adjust: RGBA components and hue, saturation, value.
/// </summary>
public enum ColorValues
{
    R,
    G,
    B,
    A,

    Hue,
    Saturation,
    Value
}
