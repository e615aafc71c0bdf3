/*
 * Write-only Json.NET converter for Guid values.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miletia.Toolkit.Logging;

namespace Miletia.Common.Serialization.JsonTypeConverters
{
    public class GuidConverter : JsonConverter
    {
        /// <summary>
        /// With CanRead false, Json.NET reads Guid in its own default way, so ReadJson is not
        /// called.
        /// </summary>
        public override bool CanRead => false;

        public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            // A Guid JValue is written as its standard hyphenated string form.
            new JValue(value).WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof (Guid);
        }
    }
}
