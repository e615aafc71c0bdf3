/*
 * Reads and writes Map<T> as a flat JSON object, with one property per entry. Values pass through
 * the caller's serializer in both directions, so its settings and converters apply to each
 * element.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Miletia.AndroidDevicesManagement.gapi.models
{
    public class MapConverter<T>: JsonConverter
    {
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is Map<T> map)
            {
                var jObject = new JObject();
                foreach (var key in map.Keys)
                {
                    // Null entries become an explicit JSON null, because JToken.FromObject can't
                    // be given a null value.
                    var jToken = map[key] == null ? JValue.CreateNull() : JToken.FromObject(map[key], serializer);
                    jObject.Add(key, jToken);
                }
                // The serializer's converters are passed to WriteTo, so they also apply while the
                // built object is emitted.
                jObject.WriteTo(writer, serializer.Converters.ToArray());
                return;
            }
            // Any value that is not a Map<T> is written as null.
            writer.WriteNull();
        }

        public override object ReadJson(
            JsonReader reader,
            Type objectType,
            object existingValue,
            JsonSerializer serializer)
        {
            // Arrays, scalars and JSON null all read as a null map. The token is consumed in every
            // case.
            var jsonObject = JToken.ReadFrom(reader) as JObject;
            if(jsonObject == null)
            {
                return null;
            }
            var map = new Map<T>();
            foreach (var property in jsonObject.Properties())
            {
                var value = property.Value.ToObject<T>(serializer);
                // This goes through the Map indexer, so a property with a blank name is silently
                // dropped.
                map[property.Name] = value;
            }
            return map;
        }

        public override bool CanConvert(Type objectType)
        {
            // Only the exact closed type Map<T> is claimed, not subclasses or other element types.
            return objectType == typeof(Map<T>);
        }
    }
}
