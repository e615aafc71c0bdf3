/*
 * A Json.NET converter for int arrays. It writes them as a normal JSON array but reads them from a
 * comma-separated string, so "3,7" becomes [3, 7].
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miletia.Common.Logging;
using System.Linq;

namespace Miletia.Manager.Common.Utils
{
    public class ScopeConverter : JsonConverter<int[]>
    {
        public override void WriteJson(JsonWriter writer, int[] value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }

        public override int[] ReadJson(JsonReader reader, Type objectType, int[] existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            int[] output = null;

            try
            {
                string scopesString = JToken.Load(reader).ToObject<string>();
                // The brackets make the text a JSON array, so a null or empty string gives "[]"
                // and an empty array. Any failure in either step is logged at Debug and yields
                // null.
                output = JsonConvert.DeserializeObject<int[]>("[" + scopesString + "]");
            }
            catch(Exception e)
            {
                Logger.GetLogger(this).Debug("Unable to deserialize scope from json", e);
            }

            return output;
        }
    }
}
