/*
 * Reads a JSON array of planes into a PlaneList, picking each element's concrete BasePlane
 * subclass from its "planeType" string. The JsonConverter attribute on PlaneList sends
 * deserialization to PlaneListConverter. The converter loads the whole array, parses the type of
 * each element and has Json.NET build that element as the matching subclass. Writing is not
 * supported: CanWrite is false and WriteJson throws.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Assets.Plane
{
    [JsonConverter(typeof(PlaneListConverter))]
    public class PlaneList : List<BasePlane>
    {
        public PlaneList()
        { }
        public PlaneList(IEnumerable<BasePlane> collection)
            : base(collection)
        { }
    }

    class PlaneListConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(BasePlane));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var planeList = new PlaneList();

            // JArray.Load expects the reader to be at an array; the elements are then converted
            // one at a time.
            var tokenlist = JArray.Load(reader);

            foreach ( var token in tokenlist)
            {
                // Parsing ignores case, so "threepointplane" and "ThreePointPlane" give the same
                // type; a string that names no PlaneType makes Enum.Parse throw, which ends the
                // whole read.
                var type = (PlaneController.PlaneType)Enum.Parse(typeof(PlaneController.PlaneType), token["planeType"].ToString(), true);

                BasePlane plane = null;


                // A PlaneType with no case here leaves plane null, and that element is skipped
                // instead of added.
                switch (type)
                {
                    case PlaneController.PlaneType.BasePlane:
                        plane = token.ToObject<BasePlane>();
                        break;
                    case PlaneController.PlaneType.ThreePointPlane:
                        plane = token.ToObject<ThreePointPlane>();
                        break;
                    case PlaneController.PlaneType.OnePointPlaneHorizontal:
                        plane = token.ToObject<OnePointPlaneHorizontal>();
                        break;
                    case PlaneController.PlaneType.TwoPointPlaneVertical:
                        plane = token.ToObject<TwoPointPlaneVertical>();
                        break;
                    case PlaneController.PlaneType.NormalPlaneVertical:
                        plane = token.ToObject<NormalPlaneVertical>();
                        break;
                    case PlaneController.PlaneType.NormalPlaneHorizontal:
                        plane = token.ToObject<NormalPlaneHorizontal>();
                        break;
                    case PlaneController.PlaneType.ManualPlane:
                        plane = token.ToObject<ManualPlane>();
                        break;
                }
                if (plane != null)
                {
                    planeList.Add(plane);
                }
            }
            return planeList;
        }

        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
