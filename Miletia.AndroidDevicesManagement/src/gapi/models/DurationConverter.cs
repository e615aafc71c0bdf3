/*
 * Converts between TimeSpan? and duration strings in seconds, with an optional "s" suffix, such as
 * "3.5s". Reading goes from ReadJson through ConvertValue to TryParse. Writing goes from WriteJson
 * to the static ToString, which always emits the "s" suffix. A JSON null maps to a null TimeSpan?
 * in both directions.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Miletia.AndroidDevicesManagement.gapi.models
{
    public class DurationConverter : JsonConverter<TimeSpan?>, IAndroidConverter
    {
        public static bool TryParse(String value, out TimeSpan? duration)
        {
            duration = null;
            if (!String.IsNullOrWhiteSpace(value))
            {
                // Only digits and dots are accepted: there is no sign, exponent or other unit.
                // "1.2.3s" passes this pattern but then fails Double.TryParse, so the result is
                // false. The 100 ms limit makes the regex throw RegexMatchTimeoutException if it
                // is exceeded.
                var match = Regex.Match(value, @"^(?<value>[0-9\.]+)s?$", RegexOptions.None, TimeSpan.FromMilliseconds(100));
                if (match.Success)
                {
                    if (Double.TryParse(match.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                    {
                        // Values beyond TimeSpan's range, such as "1000000000000s", make
                        // FromSeconds throw OverflowException instead of returning false.
                        duration = TimeSpan.FromSeconds(seconds);
                    }
                }
            }
            return duration.HasValue;
        }
        
        /// <summary>
        /// Invariant culture keeps "." as the separator on every machine: a duration of 90.5
        /// seconds becomes "90.5s", and null becomes null.
        /// </summary>
        public static string ToString(TimeSpan? duration)
        {
            // The accepted format is '123.456s' (in sec) 
            return duration != null ? duration.Value.TotalSeconds.ToString(CultureInfo.InvariantCulture) + "s" : null;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void WriteJson(JsonWriter writer, TimeSpan? value, JsonSerializer serializer)
        {
            if (value != null)
            {
                writer.WriteValue(ToString(value));
            }
            else
            {
                writer.WriteNull();
            }
        }

        public override TimeSpan? ReadJson(
            JsonReader reader,
            Type objectType,
            TimeSpan? existingValue,
            bool hasExistingValue,
            JsonSerializer serializer)
        {
            // The whole token is consumed before inspection, so the reader ends past the value
            // whatever branch is taken.
            var jToken = JToken.ReadFrom(reader);
            switch (jToken.Type)
            {
                case JTokenType.String:
                    var value = jToken.ToObject<String>(serializer);
                    var convertedValue = ConvertValue(value);
                    // A parsed value arrives as a boxed TimeSpan, while a failed parse yields null
                    // and falls through to the exception.
                    if(convertedValue is TimeSpan ts)
                    {
                        return ts;
                    }
                    throw new AndroidDevicesManagementException("Read value is not a valid duration");
                case JTokenType.Null:
                    return null;
                // Non-string tokens, such as the number 5, are rejected instead of being read as
                // seconds.
                default:
                    throw new NotSupportedException();
            }
        }

        public object ConvertValue(string value)
        {
            // The result is boxed as Object: a TimeSpan on success, null otherwise.
            return TryParse(value, out var duration) ? duration : (TimeSpan?)null;
        }
    }
}
