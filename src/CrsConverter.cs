/*
 * Converts points, directions and planes between Unity space and the native coordinates of the
 * current CRS, and converts and formats lengths for display. Each Unity conversion maps between
 * Unity and model space with ModelMaths and applies ViewerModel.Instance.CurrentCrs's Transform or
 * ReverseTransform. Results therefore depend on whichever CRS is current at call time. Points pass
 * rotationOnly false and directions pass true, so directions skip scale and translation. Plane
 * conversions treat the normal as a direction and one point on the plane as a point, then rebuild
 * the plane. The unit and text helpers use the CRS's Unit and the persisted DisplayUnits setting.
 */
using System;
using UnityEngine;
public static class CrsConverter
{
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Converts the supplied point into the native CRS of the model and converts from left handed to right handed
    /// assumed coordinate system
    /// </summary>
    /// <param name="unityPoint"></param>
    /// <returns></returns>
    public static Vector3 UnityToNativeCrsPoint(Vector3 unityPoint)
    {
        // The point goes from Unity to model space first, and the reversed CRS steps then take it
        // to native coordinates; NativeCrsToUnityPoint runs the same two stages in the opposite
        // order.
        return CurrentToNativeCrsVector(ModelMaths.UnityToModelPosition(unityPoint), false);
    }

    public static Vector3 NativeCrsToUnityPoint(Vector3 nativePoint)
    {
        return ModelMaths.ModelToUnityPosition(NativeToCurrentCrsVector(nativePoint, false));
    }
    
    public static Vector3 UnityToNativeCrsDirection(Vector3 unityDirection)
    {
        // Directions reuse the Unity/model position mapping but pass rotationOnly true, so the CRS
        // scale and translation steps are skipped.
        return CurrentToNativeCrsVector(ModelMaths.UnityToModelPosition(unityDirection), true);
    }

    public static Vector3 NativeCrsToUnityDirection(Vector3 nativeDirection)
    {
        return ModelMaths.ModelToUnityPosition(NativeToCurrentCrsVector(nativeDirection, true));
    }
    
    
    
    public static Vector3 CurrentToNativeCrsVector(Vector3 modelVector, bool rotationOnly)
    {
        // The current CRS is read again on every call, and ReverseTransform applies its steps last
        // to first.
        return ViewerModel.Instance.CurrentCrs.ReverseTransform(modelVector, rotationOnly);
    }
    
    public static Vector3 NativeToCurrentCrsVector(Vector3 nativeVector, bool rotationOnly)
    {
        return ViewerModel.Instance.CurrentCrs.Transform(nativeVector, rotationOnly);
    }

    public static Plane NativePlaneToUnity(Plane nativePlane)
    {
        Vector3 normal = NativeCrsToUnityDirection(nativePlane.normal);
        // A Unity Plane satisfies dot(normal, p) + distance = 0, so normal * -distance lies on it;
        // normal (0,1,0) with distance -5 gives (0,5,0). The normal and that point are converted
        // separately, and the Plane constructor then recomputes the distance in the target space.
        Vector3 pos = NativeCrsToUnityPoint(nativePlane.normal * (-nativePlane.distance));
        return new Plane(normal, pos);
    }

    public static Plane NativePlaneToCurrentCrs(Plane nativePlane)
    {
        // Uses the same on-plane point construction but stops at current CRS coordinates, with no
        // Unity/model conversion.
        Vector3 normal = NativeToCurrentCrsVector(nativePlane.normal, true);
        Vector3 pos = NativeToCurrentCrsVector(nativePlane.normal * (-nativePlane.distance), false);
        return new Plane(normal, pos);
    }
    
    public static Plane UnityPlaneToNative(Plane unityPlane)
    {
        // This is the inverse of NativePlaneToUnity and uses the same on-plane point.
        Vector3 normal = UnityToNativeCrsDirection(unityPlane.normal);
        Vector3 pos = UnityToNativeCrsPoint(unityPlane.normal * (-unityPlane.distance));
        return new Plane(normal, pos);
    }

    public static Plane CurrentCrsToNativePlane(Plane currentCrsPlane)
    {
        Vector3 normal = CurrentToNativeCrsVector(currentCrsPlane.normal, true);
        Vector3 pos = CurrentToNativeCrsVector(currentCrsPlane.normal * (-currentCrsPlane.distance), false);
        return new Plane(normal, pos);
    }

    public static Vector3 ConvertUnit(LengthUnit inUnit, LengthUnit outUnit, Vector3 point)
    {
        // Undefined units or an unchanged unit return the input as it is. After that the first
        // matching branch wins, footInches is treated as feet for the arithmetic, and any pairing
        // with no branch, such as foot to footInches, also returns the input unchanged. Example: 2
        // feet to metre gives 2 * 0.3048 = 0.6096.
        if (inUnit == LengthUnit.undefined || outUnit == LengthUnit.undefined || inUnit == outUnit)
        {
            return point;
        }
        if (inUnit == LengthUnit.foot || inUnit == LengthUnit.footInches)
        {
            if (outUnit == LengthUnit.metre)
            {
                return point * 0.3048f;
            }
        }
        if (inUnit == LengthUnit.foot || inUnit == LengthUnit.footInches)
        {
            if (outUnit == LengthUnit.millimetre)
            {
                return point * 304.8f;
            }
        }
        if (inUnit == LengthUnit.foot || inUnit == LengthUnit.footInches)
        {
            if (outUnit == LengthUnit.inches)
            {
                return point * 12f;
            }
        }
        // Inches to feet divides by 12, so 24 inches become 2 feet.
        if (inUnit == LengthUnit.inches)
        {
            if (outUnit == LengthUnit.foot || outUnit == LengthUnit.footInches)
            {
                return point / 12f;
            }
        }
        if (inUnit == LengthUnit.metre)
        {
            if (outUnit == LengthUnit.foot || outUnit == LengthUnit.footInches)
            {
                return point * 3.28084f;
            }
        }
        if (inUnit == LengthUnit.metre && outUnit == LengthUnit.millimetre)
        {
            return point * 1000f;
        }
        if (inUnit == LengthUnit.millimetre)
        {
            if (outUnit == LengthUnit.foot || outUnit == LengthUnit.footInches)
            {
                return point * 0.00328084f;
            }
        }
        if (inUnit == LengthUnit.millimetre && outUnit == LengthUnit.metre)
        {
            return point * 0.001f;
        }
        if (inUnit == LengthUnit.inches && outUnit == LengthUnit.metre)
        {
            return point * 0.0254f;
        }
        
        if (inUnit == LengthUnit.inches && outUnit == LengthUnit.millimetre)
        {
            return point * 25.4f;
        }

        if (inUnit == LengthUnit.metre && outUnit == LengthUnit.inches)
        {
            return point * 39.37008f;
        }
        if (inUnit == LengthUnit.millimetre && outUnit == LengthUnit.inches)
        {
            return point * 0.03937008f;
        }
        return point;
    }
    
    /// <summary>
    /// Uses the same table of factors as the Vector3 overload, applied to a single value, so a
    /// change to one overload's factors needs the same change in the other.
    /// </summary>
    public static float ConvertUnit(LengthUnit inUnit, LengthUnit outUnit, float point)
    {
        if (inUnit == LengthUnit.undefined || outUnit == LengthUnit.undefined || inUnit == outUnit)
        {
            return point;
        }
        if (inUnit == LengthUnit.foot || inUnit == LengthUnit.footInches)
        {
            if (outUnit == LengthUnit.metre)
            {
                return point * 0.3048f;
            }
        }
        if (inUnit == LengthUnit.foot || inUnit == LengthUnit.footInches)
        {
            if (outUnit == LengthUnit.millimetre)
            {
                return point * 304.8f;
            }
        }
        if (inUnit == LengthUnit.foot || inUnit == LengthUnit.footInches)
        {
            if (outUnit == LengthUnit.inches)
            {
                return point * 12f;
            }
        }
        if (inUnit == LengthUnit.inches)
        {
            if (outUnit == LengthUnit.foot || outUnit == LengthUnit.footInches)
            {
                return point / 12f;
            }
        }
        if (inUnit == LengthUnit.metre)
        {
            if (outUnit == LengthUnit.foot || outUnit == LengthUnit.footInches)
            {
                return point * 3.28084f;
            }
        }
        if (inUnit == LengthUnit.metre && outUnit == LengthUnit.millimetre)
        {
            return point * 1000f;
        }
        if (inUnit == LengthUnit.millimetre)
        {
            if (outUnit == LengthUnit.foot || outUnit == LengthUnit.footInches)
            {
                return point * 0.00328084f;
            }
        }
        if (inUnit == LengthUnit.millimetre && outUnit == LengthUnit.metre)
        {
            return point * 0.001f;
        }
        if (inUnit == LengthUnit.inches && outUnit == LengthUnit.metre)
        {
            return point * 0.0254f;
        }
        
        if (inUnit == LengthUnit.inches && outUnit == LengthUnit.millimetre)
        {
            return point * 25.4f;
        }

        if (inUnit == LengthUnit.metre && outUnit == LengthUnit.inches)
        {
            return point * 39.37008f;
        }
        if (inUnit == LengthUnit.millimetre && outUnit == LengthUnit.inches)
        {
            return point * 0.03937008f;
        }
        return point;
    }

    public static string GetPointText(Vector3 unityPoint, bool includeUnit)
    {
        // Only the Unity-to-model mapping and a unit change are applied here; none of the CRS
        // transform steps are run on the point.
        var modelPosition = ModelMaths.UnityToModelPosition(unityPoint);
        Crs crs = ViewerModel.Instance.CurrentCrs;
        LengthUnit localUnit = Persistence.Instance.Settings.DisplayUnits;
        LengthUnit nativeUnit = crs.Unit;
        // Converts from the CRS's unit to the display unit; if either unit is undefined,
        // ConvertUnit leaves the numbers as they are.
        modelPosition = ConvertUnit(crs.Unit, localUnit, modelPosition);

        // With includeUnit and both units defined, feet-inches output gets no suffix because each
        // value already carries its ' and " marks, while other units get the unit name after a
        // tab. Without includeUnit, feet-inches is still used when the display unit asks for it
        // and the CRS unit is defined; every other case prints three decimals, so 1.23456 shows as
        // 1.235.
        if (includeUnit && localUnit != LengthUnit.undefined && nativeUnit != LengthUnit.undefined)
        {
            if (localUnit == LengthUnit.footInches)
            {
                return $"{FloatFeetToFeetInchesString(modelPosition.x)}\t{FloatFeetToFeetInchesString(modelPosition.y)}\t{FloatFeetToFeetInchesString(modelPosition.z)}";
            }
            return $"{modelPosition.x:F3}\t{modelPosition.y:F3}\t{modelPosition.z:F3}\t{LengthUnitToString(localUnit)}";
        }
        else if (localUnit == LengthUnit.footInches && nativeUnit != LengthUnit.undefined)
        {
            return $"{FloatFeetToFeetInchesString(modelPosition.x)}\t{FloatFeetToFeetInchesString(modelPosition.y)}\t{FloatFeetToFeetInchesString(modelPosition.z)}";
        }
        else
        {
            return $"{modelPosition.x:F3}\t{modelPosition.y:F3}\t{modelPosition.z:F3}";
        }
    }

    public static string LengthUnitToString(LengthUnit unit)
    {
        switch (unit)
        {
            case LengthUnit.undefined:
                return "not defined";
            case LengthUnit.millimetre:
                return "mm";
            case LengthUnit.metre:
                return "m";
            case LengthUnit.foot:
                return "ft";
            case LengthUnit.inches:
                return "in";
            case LengthUnit.footInches:
                return "ft (x'y\")";
            
            default:
                return ""; //This will never get returned
        }
    }
    
    public static string FloatFeetToFeetInchesString(float number)
    {
        // Works on the magnitude rounded to tenths of an inch, with halves rounded away from zero,
        // and puts the sign back at the end. Example: -3.55 feet gives 42.6 inches, 42.6 % 12 =
        // 6.6, feet = (42.6 - 6.6) / 12 = 3, and inches = 6.6, so the text is -3'6.6".
        float totalInches = (float)Math.Round(Math.Abs(number) * 12.0f, 1, MidpointRounding.AwayFromZero);
        //Calculate feet value by rounding down modulus remainder
        int feet = (int)((totalInches - totalInches % 12) / 12);
        float inches = totalInches - ((12) * feet);
        // The sign comes from the unrounded input, so any negative value gets a minus sign even
        // when it rounds to 0'0.0".
        if (number < 0)
        {
          return $"-{feet}'{inches:n1}\"";
        }

        return $"{feet}'{inches:n1}\"";
    }
}
