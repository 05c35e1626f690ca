/*
 * Places annotations in the loaded model: an annotation's position is converted by the
 * CrsConversion stored for its NativeCrsId, then by the current CRS's Transform, and finally
 * mapped to Unity space by ModelMaths. An annotation counts as viewable only when a conversion for
 * its CRS id is present.
 */
using PubSub;
using System.Collections.Generic;
using UnityEngine;
using Assets.SurveyViewer.Model;

namespace Assets.SurveyViewer.Annotations
{
    public class AnnotationCrsConversion
    {
        public long CurrentModelNativeCrsId;
        public Dictionary<long, CrsConversion> SupportedConversions;

        public AnnotationCrsConversion()
        {
            // -1 until a native CRS id is assigned.
            CurrentModelNativeCrsId = -1;
            SupportedConversions = new Dictionary<long, CrsConversion>();
        }

        public bool IsAnnotationViewable(Annotation annotation)
        {
            return SupportedConversions.ContainsKey(annotation.NativeCrsId);
        }

        public Vector3 GetAnnotationUnityPosition(Annotation annotation)
        {
            return GetAnnotationUnityPosition(annotation.Position, annotation);

        }

        public Vector3 GetAnnotationUnityPosition(Vector3 position, Annotation annotation)
        {
            return ModelMaths.ModelToUnityPosition(ConvertAnnotationPositionToCurrentModelCrs(position, annotation));
        }



        public Vector3 ConvertAnnotationPositionToCurrentModelCrs(Vector3 position, Annotation annotation)
        {
            // Without a conversion for the annotation's CRS or without loaded model metadata, the
            // position is returned unchanged.
            if (!SupportedConversions.ContainsKey(annotation.NativeCrsId) || ViewerModel.Instance.CurrentMeta == null)
                return position;

            var convPos = SupportedConversions[annotation.NativeCrsId].Transform(position, false);
            return ViewerModel.Instance.CurrentCrs.Transform(convPos, false);

        }



    }


}
