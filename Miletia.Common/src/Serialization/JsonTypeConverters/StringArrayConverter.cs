using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miletia.Toolkit.Logging;

namespace Miletia.Common.Serialization.JsonTypeConverters
{
    /// <summary>
    /// Write-only Json.NET converter that writes string arrays as a typed object and not as a bare
    /// JSON array.
    /// </summary>
    public class StringArrayConverter : JsonConverter
    {
        public override bool CanRead => false;

        public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            IList<JToken> values = new List<JToken>();
            foreach (var item in (IList)value)
            {
                // Null entries are written as explicit JSON nulls without passing through the
                // serializer. Other items use the caller's serializer settings.
                values.Add(item == null ? JValue.CreateNull() : JToken.FromObject(item, serializer));
            }

            var jObject = new JObject();
            // For example, ["a", null] is written as {"$type":"System.String[],
            // mscorlib","$values":["a",null]}.
            jObject.Add(new JProperty("$type", "System.String[], mscorlib"));
            jObject.Add(new JProperty("$values", values));

            jObject.WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string[]);
        }
    }
}
