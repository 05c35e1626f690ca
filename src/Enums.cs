/*
 * Enums used across the viewer; ActionType, DbChangedType and TextMessageType carry
 * StringEnumConverter, so Json.NET reads and writes them by member name, e.g. "update", instead of
 * by number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

[JsonConverter(typeof(StringEnumConverter))]
public enum ActionType
{
    text,
    db
}

public enum BrowserPosition
{
    Left,
    Right
}

public enum BrowserWindowType
{
    Motd,
    Upgrade,
    UpgradeWarning
}

[JsonConverter(typeof(StringEnumConverter))]
public enum DbChangedType
{
    del,
    update,
    add
}

public enum LengthUnit
{
    /// <summary>
    /// undefined is 0, the default of an unset LengthUnit.
    /// </summary>
    undefined,
    millimetre,
    metre,
    foot,
    inches,
    footInches
}

[JsonConverter(typeof(StringEnumConverter))]
public enum TextMessageType
{
    Info,
    Error,
    Success,
    None
}

public enum TransformStepType
{
    RotateAboutX,
    RotateAboutY,
    RotateAboutZ,
    Scale,
    Translate,
    Matrix,
    EulerXYZRightHanded
}
