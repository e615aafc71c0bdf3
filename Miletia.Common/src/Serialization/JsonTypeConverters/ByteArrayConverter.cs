/*
 * Write-only Json.NET converter for byte arrays.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Miletia.Common.Serialization.JsonTypeConverters
{
    public class ByteArrayConverter : JsonConverter
    {
        /// <summary>
        /// With CanRead false, Json.NET reads byte[] in its own default way, so ReadJson is not
        /// called.
        /// </summary>
        public override bool CanRead => false;

        public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            // The array becomes a bytes-typed JValue, which Json.NET writes as a base64 string.
            new JValue(value).WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(byte[]);
        }
    }
}
