/*
 * Serializable data for a scene annotation and the outline shapes drawn with it, including their
 * drawing parameters. The constructors start Shapes and Points as empty lists rather than null and
 * give every shape the same drawing defaults.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.SurveyViewer.Model
{
    [Serializable]
    public class Annotation
    {
        public long AnnotationId;
        public string HoverLabel;
        public Vector3 Position;
        public string Url;
        public string Html;
        public string ButtonText; 
        public string BackgroundColour;
        public string ForegroundColour;
        public List<AnnotationShape> Shapes;
        public bool ShapesVisible;
        public bool ToDelete;
        public long NativeCrsId;
        public bool IsLocked;
        public long SurveyId;

        /// <summary>
        /// Runtime link to the scene object, excluded from serialization by the attribute.
        /// </summary>
        [NonSerialized]
        public GameObject gameObject;

        public Annotation()
        {
            ToDelete = false;
            // AnnotationId, NativeCrsId and SurveyId start at -1 rather than 0.
            AnnotationId = -1;
            Url = "";
            Html = "";
            Shapes = new List<AnnotationShape>();
            BackgroundColour = "FFFFFFFF";
            ForegroundColour = "000000FF";
            ButtonText = "";
            HoverLabel = "";
            NativeCrsId = -1;
            SurveyId = -1;
        }
    }
    [Serializable]
    public class AnnotationShape
    {
        public List<Vector3> Points;
        public Vector3 ProjectionDirection;
        public bool IsClosed;
        public bool IsFilled;
        public Color Colour;
        public float LineThickness;
        public bool FitToSurface;

        [NonSerialized]
        public GameObject gameObject;

        public int MaxExtraTriangles;
        public float HoverDistance;
        public float SegmentLength;
        public float ProjectionDistance;

        public AnnotationShape()
        {
            Points = new List<Vector3>();
            ProjectionDirection = new Vector3();
            IsClosed = false;
            IsFilled = false;
            // Unity Color takes r, g, b, a, so the default colour is red at 10% opacity.
            Colour = new Color(1, 0, 0, 0.1f);
            LineThickness = 0.02f;
            FitToSurface = false;
            gameObject = null;
            MaxExtraTriangles = 1000;
            HoverDistance = 0.02f;
            SegmentLength = 0.1f;
            ProjectionDistance = 0.1f;
        }
    }
}
