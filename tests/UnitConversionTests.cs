/*
 * Checks the length conversions and the writing of points for the clipboard:
 * CrsConverter.ConvertUnit between pairs of units, feet written as feet and inches, and
 * ViewerController.CopyPointToClipboard. That last one converts a point from the current CRS's
 * unit to the display unit in the shared settings, then formats it by the chosen clipboard format.
 */
using Assets.SurveyViewer.Controller;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class UnitConversionTests : SceneTest
{
    [Fact]
    public void ConvertUnitScalesBetweenUnits()
    {
        Near(new Vector3(3.048f, 0f, -0.3048f), CrsConverter.ConvertUnit(LengthUnit.foot, LengthUnit.metre, new Vector3(10f, 0f, -1f)));
        // footInches converts as feet: 10 m is 32.8084 ft.
        Assert.Equal(32.8084f, CrsConverter.ConvertUnit(LengthUnit.metre, LengthUnit.footInches, 10f), 3);
        Assert.Equal(18f, CrsConverter.ConvertUnit(LengthUnit.footInches, LengthUnit.inches, 1.5f), 4);
        Assert.Equal(50.8f, CrsConverter.ConvertUnit(LengthUnit.inches, LengthUnit.millimetre, 2f), 3);
        Assert.Equal(10f, CrsConverter.ConvertUnit(LengthUnit.millimetre, LengthUnit.inches, 254f), 3);
        Assert.Equal(0.25f, CrsConverter.ConvertUnit(LengthUnit.millimetre, LengthUnit.metre, 250f), 4);
        // An unknown unit on either side leaves the value as it is.
        Assert.Equal(7f, CrsConverter.ConvertUnit(LengthUnit.undefined, LengthUnit.metre, 7f));
    }

    [Fact]
    public void FeetAreWrittenAsFeetAndInches()
    {
        Assert.Equal("5'6.0\"", CrsConverter.FloatFeetToFeetInchesString(5.5f));
        Assert.Equal("-2'9.0\"", CrsConverter.FloatFeetToFeetInchesString(-2.75f));
        // 0.999 ft is 11.988 inches, which rounds to 12.0, so the inches carry into a whole foot
        // rather than showing 0'12.0".
        Assert.Equal("1'0.0\"", CrsConverter.FloatFeetToFeetInchesString(0.999f));
    }

    [Fact]
    public void PointsAreCopiedInTheDisplayUnits()
    {
        var settings = Persistence.Instance.Settings;
        ViewerModel.Instance.CurrentCrs = new Crs { Title = "Harbour grid", Unit = LengthUnit.metre };
        var viewer = new GameObject("Viewer").AddComponent<ViewerController>();
        try
        {
            // Unity (x, y, z) is model (x, z, y).
            settings.DisplayUnits = LengthUnit.footInches;
            settings.ClipboardFormat = ViewerSettings.ClipboardFormatEnum.TabSeparated;
            viewer.CopyPointToClipboard(new Vector3(1f, 2f, 0.5f));
            // Model (1, 0.5, 2) m is 3.281, 1.640 and 6.562 ft, written as 3'3.4", 1'7.7" and
            // 6'6.7".
            Assert.Equal("3'3.4\"\t1'7.7\"\t6'6.7\"", GUIUtility.systemCopyBuffer);

            settings.DisplayUnits = LengthUnit.millimetre;
            settings.ClipboardFormat = ViewerSettings.ClipboardFormatEnum.CommaSeparated;
            viewer.CopyPointToClipboard(new Vector3(1.25f, 0.125f, 0.5f));
            // Model (1.25, 0.5, 0.125) m in millimetres, each part with three decimals, with the
            // unit name last.
            Assert.Equal("1250.000,500.000,125.000,mm", GUIUtility.systemCopyBuffer);

            settings.DisplayUnits = LengthUnit.footInches;
            settings.ClipboardFormat = ViewerSettings.ClipboardFormatEnum.JSON;
            viewer.CopyPointToClipboard(new Vector3(0.25f, 0.125f, 0.5f));
            var json = JObject.Parse(GUIUtility.systemCopyBuffer);
            Assert.Equal("Harbour grid", (string)json["CRS"]);
            Assert.Equal("ft", (string)json["Unit"]);
            // Point[1] is model y, which is Unity z: 0.5 m is 1.64042 ft, and JSON gives
            // footInches as plain feet under "ft".
            Assert.Equal(1.64042f, (float)json["Point"][1], 4);

            // Without a unit in the CRS the numbers are shown as they are, with no unit.
            ViewerModel.Instance.CurrentCrs.Unit = LengthUnit.undefined;
            Assert.Equal("0.250\t0.500\t0.125", CrsConverter.GetPointText(new Vector3(0.25f, 0.125f, 0.5f), true));
        }
        finally
        {
            // Later tests share these settings, so both are set back even when an assertion fails.
            settings.DisplayUnits = LengthUnit.metre;
            settings.ClipboardFormat = ViewerSettings.ClipboardFormatEnum.TabSeparated;
        }
    }
}
