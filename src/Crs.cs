/*
 * A coordinate reference system node that can hang off a parent node and carries its own
 * conversion. Vectors and Unity transforms are mapped forward by applying the whole parent chain
 * first and this node's conversion last. Reverse mapping undoes them in the opposite order.
 * Equality compares the descriptive fields and parents recursively, and CopyTo clones the parent
 * chain into fresh objects.
 */
using System.Collections.Generic;
using UnityEngine;

public class Crs
{
    public long CrsId;
    public string Title;
    public string Notes;
    public LengthUnit Unit;
    public bool IsLocal;
    public Crs Parent;
    public CrsConversion Conversion;
    public bool IsLocked;
    public bool IsNative;
    public long SurveyId;

    public Crs()
    {
        // Starts with -1 and an empty conversion, so Conversion is non-null unless a caller later
        // sets it to null.
        CrsId = -1;
        Conversion = new CrsConversion();
    }

    public bool IsEqualTo(Crs otherCrs)
    {
        if (otherCrs == null)
        {
            return false;
        }
        var isEqual = IsLocal == otherCrs.IsLocal &&
               IsNative == otherCrs.IsNative &&
               Notes == otherCrs.Notes &&
               (Parent == otherCrs.Parent || (Parent != null && Parent.IsEqualTo(otherCrs.Parent))) &&
               Title == otherCrs.Title &&
               Unit == otherCrs.Unit;
          

        // Conversions are compared only when both exist, so a null conversion on either side does
        // not make the two unequal.
        if (Conversion != null && otherCrs.Conversion != null)
        {
            isEqual = isEqual && Conversion.IsEqualTo(otherCrs.Conversion);
        }

        return isEqual;
    }

    public Vector3 Transform(Vector3 vector, bool rotateOnly = false)
    {
        Vector3 newVector = vector;
        // Recursion reaches the root first, so for root R and child C, C.Transform(v) equals
        // C.Conversion(R.Conversion(v)).
        if (Parent != null)
        {
            newVector = Parent.Transform(vector, rotateOnly);
        }
        if (Conversion != null)
        {
            newVector = Conversion.Transform(newVector, rotateOnly);
        }
        return newVector;
    }

    public Vector3 ReverseTransform(Vector3 vector, bool rotateOnly = false)
    {
        Vector3 newVector = vector;

        // Mirrors Transform: this node's conversion is undone before the parent's, so
        // ReverseTransform(Transform(v)) walks the chain back in order.
        if (Conversion != null)
        {
            newVector = Conversion.ReverseTransform(newVector, rotateOnly);
        }

        if (Parent != null)
        {
            newVector = Parent.ReverseTransform(newVector, rotateOnly);
        }
        return newVector;
    }

    public void Transform(Transform transform)
    {
        if (Parent != null)
        {
            Parent.Transform(transform);
        }
        // A conversion with no steps is skipped entirely for Unity transforms.
        if (Conversion !=null && Conversion.TransformSteps.Count > 0)
        {
            Conversion.Transform(transform);
        }
    }

    public void ReverseTransform(Transform transform)
    {
        if (Conversion != null)
        {
            Conversion.ReverseTransform(transform);
        }
        if (Parent != null)
        {
            Parent.ReverseTransform(transform);
        }
    }

    /// <summary>
    /// destinationCrs must already exist; a non-null parent is rebuilt as a new Crs, so the copy
    /// never shares the source's parent object.
    /// </summary>
    public void CopyTo(ref Crs destinationCrs)
    {
        destinationCrs.IsLocal = IsLocal;
        destinationCrs.Notes = Notes;
        destinationCrs.Parent = null;
        if (Parent != null)
        {
            destinationCrs.Parent = new Crs();
            Parent.CopyTo(ref destinationCrs.Parent);
        }
        destinationCrs.Title = Title;
        destinationCrs.CrsId = CrsId;
        destinationCrs.SurveyId = SurveyId;
        destinationCrs.Unit = Unit;
        destinationCrs.IsNative = IsNative;
        destinationCrs.IsLocked = IsLocked;
        if (Conversion != null)
        {
            // If the source has no conversion, the destination keeps whatever conversion it
            // already had.
            if (destinationCrs.Conversion == null)
            {
                destinationCrs.Conversion = new CrsConversion();
            }
            destinationCrs.Conversion.CrsConversionId = Conversion.CrsConversionId;
            destinationCrs.Conversion.CrsIdFrom = Conversion.CrsIdFrom;
            destinationCrs.Conversion.CrsIdTo = Conversion.CrsIdTo;
            destinationCrs.Conversion.IsLocked = Conversion.IsLocked;
            // Clearing first keeps steps from an earlier copy from piling up ahead of the new
            // ones.
            destinationCrs.Conversion.TransformSteps.Clear();
            destinationCrs.Conversion.TransformSteps.AddRange(Conversion.TransformSteps);
        }
    }
}
