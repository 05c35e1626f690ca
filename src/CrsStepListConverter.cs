/*
 * Turns a JSON array of transform steps into a CrsTransformStepList. It builds each element as the
 * concrete step class named by that element's Type property. Only reading is supported; the
 * converter declines to write.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// This class is used by Newtonsoft.Json.JsonConvert.DeserializeObject to deserialize the
/// JSON CrsTransformSteps list.
/// The problem is the steps are of different classes and Json.NET has no way of knowing what
/// subclass of CRSTransformStep to instantiate.
/// </summary>
class CrsStepListConverter : JsonConverter
{
    /// <summary>
    /// Reports support only for the exact CRSTransformStep type; subclasses and other types return
    /// false.
    /// </summary>
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(CRSTransformStep);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                                    JsonSerializer serializer)
    {
        CrsTransformStepList list = new CrsTransformStepList();
        // The whole token at the reader is loaded as an array, so the JSON here must be an array;
        // elements are handled one by one and keep their order in the result.
        foreach (JToken obj in JArray.Load(reader))
        {
            // Type is matched to the enum name ignoring case, so "translate" and "Translate" both
            // work; a name not in TransformStepType makes Enum.Parse throw and aborts the whole
            // list.
            TransformStepType stepType = (TransformStepType)Enum.Parse(typeof(TransformStepType),
                                                                       obj["Type"].ToString(), true);
            CRSTransformStep step = null;
            switch (stepType)
            {
                case TransformStepType.Translate:
                    step = obj.ToObject<TranslateTransformStep>();
                    break;
                case TransformStepType.Matrix:
                    step = obj.ToObject<MatrixTransformStep>();
                    break;
                // The three axis rotations all become RotateAboutAxisTransformStep; nothing here
                // passes the axis to it, so it holds only what ToObject fills from the element.
                case TransformStepType.RotateAboutX:
                    step = obj.ToObject<RotateAboutAxisTransformStep>();
                    break;
                case TransformStepType.RotateAboutY:
                    step = obj.ToObject<RotateAboutAxisTransformStep>();
                    break;
                case TransformStepType.RotateAboutZ:
                    step = obj.ToObject<RotateAboutAxisTransformStep>();
                    break;
                case TransformStepType.Scale:
                    step = obj.ToObject<ScaleTransformStep>();
                    break;
                case TransformStepType.EulerXYZRightHanded:
                    step = obj.ToObject<EulerXYZRightHandedTransformStep>();
                    break;
            }

            // Enum values without a case above leave step null, and the element is silently
            // dropped.
            if (step != null)
            {
                list.Add(step);
            }
        }

        return list;
    }

    /// <summary>
    /// Returning false tells Json.NET not to use this converter for writing, so normal
    /// serialization never reaches WriteJson.
    /// </summary>
    public override bool CanWrite
    {
        get { return false; }
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        throw new NotSupportedException("Writing transform step lists is not supported.");
    }
}
