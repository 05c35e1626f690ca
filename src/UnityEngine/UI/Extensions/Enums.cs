/*
 * Option enums for UI extension controls: autocomplete search method, gradient direction and
 * scope, navigation mode and resolution mode (none, per segment, per line).
 */
namespace UnityEngine.UI.Extensions
{
    public enum AutoCompleteSearchType
    {
        ArraySort,
        Linq
    }

    public enum GradientDir
    {
        Vertical,
        Horizontal,
        DiagonalLeftToRight,
        DiagonalRightToLeft
    }

    public enum GradientMode
    {
        Global,
        Local
    }

    public enum NavigationMode
    {
        Auto,
        Manual
    }

    public enum ResolutionMode
    {
        None,
        PerSegment,
        PerLine
    }
}
