/*
 * Field-only payload shapes for the clipboard: each pairs a unit and CRS string with a plane
 * (normal and distance), a single point, or a measurement made of end points, their difference and
 * a distance.
 */
using System.Collections.Generic;

namespace Assets.SurveyViewer.Model
{

    public class JsonPlane
    {
        public float[] Normal;
        public float Distance;
    }

    public class Measurement
    { 
        public List<float> [] Ends;
        public float[] Difference;
        public float Distance;
    }


    public class ClipboardFormatPlane
    {
        public string Unit;
        public string CRS;
        public JsonPlane Plane;

    }

    public class ClipboardFormatPoint
    {
        public string Unit;
        public string CRS;
        public float[] Point;
    }

    public class ClipboardFormatMeasure
    {
        public string Unit;
        public string CRS;
        public Measurement Measurement;
    }
}
