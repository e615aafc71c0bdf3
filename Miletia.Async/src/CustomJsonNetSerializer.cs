/*
 * Plugs Json.NET into SignalR's IJsonSerializer so that outgoing payloads use settings supplied by
 * the caller. Only Stringify applies the stored settings; the three Parse overloads call
 * JsonConvert with its default settings.
 */
using System;
using Newtonsoft.Json;
using SignalR;

namespace Miletia.Async
{
    /// <summary>
    /// Customize the JSON serializer.
    /// The implementation relies on Newtonsoft.Json.
    /// </summary>
    public class CustomJsonNetSerializer : IJsonSerializer
    {
        /// <summary>
        /// Supplied once at construction and reused for every call to Stringify.
        /// </summary>
        private readonly JsonSerializerSettings settings;

        public CustomJsonNetSerializer(JsonSerializerSettings settings)
        {
            this.settings = settings;
        }

        public string Stringify(object obj)
        {
            return JsonConvert.SerializeObject(obj, this.settings);
        }

        public object Parse(string json)
        {
            return JsonConvert.DeserializeObject(json);
        }

        public object Parse(string json, Type targetType)
        {
            return JsonConvert.DeserializeObject(json, targetType);
        }

        public T Parse<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
