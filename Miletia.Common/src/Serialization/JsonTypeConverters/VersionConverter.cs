/*
 * Converts System.Version for Json.NET. Writing emits an object tagged "$type" that carries the
 * version under "$value", and reading parses a JSON string token into a Version. Reading returns
 * null for empty text and for any failure, after logging it.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miletia.Toolkit.Logging;

namespace Miletia.Common.Serialization.JsonTypeConverters
{
    /// <summary>
    /// On write, "$value" holds the version already serialized to a JSON string, which makes it a
    /// string nested inside a string.
    /// </summary>
    public class VersionConverter : JsonConverter
    {
        public override bool CanRead => false;

        public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            JObject jObject = new JObject();
            jObject.Add(new JProperty("$type", "System.Version, mscorlib"));
            // JsonConvert.SerializeObject uses default settings rather than the passed serializer,
            // so that serializer's converters and settings do not shape "$value".
            jObject.Add(new JProperty("$value", JsonConvert.SerializeObject(value)));
            jObject.WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            Version result = null;
            try
            {
                var version = JToken.Load(reader);
                // A non-string value such as a number gives null here, and an object or array
                // token fails the JValue cast, which the catch turns into a null result.
                var value = ((JValue)version).Value as string;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    // For example, "1.2" parses to major 1 and minor 2, while "abc" throws a
                    // FormatException that is logged, leaving the result null.
                    result = new Version(value);
                }
            }
            catch (Exception exception)
            {
                Logger.GetLogger(this, "MiletiaLogger").Debug("Unable to deserialize Version from Json", exception);
            }

            return result;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof (Version);
        }
    }
}
