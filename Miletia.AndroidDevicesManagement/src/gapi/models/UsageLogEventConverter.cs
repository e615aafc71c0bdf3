/*
 * Read-only converter that turns a JSON array into typed usage log events, chosen by each item's
 * "eventType". Items that can't be mapped are dropped instead of failing the whole array. Writing
 * is supported only for a null array.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miletia.AndroidDevicesManagement.gapi.models.log_events;

namespace Miletia.AndroidDevicesManagement.gapi.models
{
    public class UsageLogEventConverter : JsonConverter<UsageLogEvent[]>
    {
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void WriteJson(JsonWriter writer, UsageLogEvent[] value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            // Any non-null array throws, so objects holding events can't be serialized through
            // this converter.
            throw new NotSupportedException();
        }

        public override UsageLogEvent[] ReadJson(
            JsonReader reader,
            Type objectType,
            UsageLogEvent[] existingValue,
            bool hasExistingValue,
            JsonSerializer serializer)
        {
            var jToken = JToken.ReadFrom(reader);
            switch (jToken.Type)
            {
                case JTokenType.Array:
                    if (jToken is JArray jArray)
                    {
                        return jArray
                            .Select(x =>
                            {
                                // Every per-item failure becomes null and is filtered out: a
                                // missing eventType, an unlisted event type, or a malformed item.
                                // An array of three items with one unknown type reads as two
                                // events.
                                try { return ReadUsageLogEvent(x, serializer); }
                                catch { return null; }
                            })
                            .Where(x => x != null)
                            .ToArray();
                    }
                    throw new AndroidDevicesManagementException("Read value is not a usage log event");
                case JTokenType.Null:
                    // JSON null gives an empty array rather than null. If the property is absent
                    // altogether, the converter is not called and the target property stays null.
                    return Array.Empty<UsageLogEvent>();
                default:
                    // Tokens that are neither arrays nor null, such as an object or string, throw
                    // here, because only per-item errors are caught.
                    throw new NotSupportedException();
            }
        }

        private UsageLogEvent ReadUsageLogEvent(JToken jToken, JsonSerializer serializer)
        {
            if (jToken["eventType"] is JValue eventType)
            {
                // Only the event type is read through the passed serializer. The concrete events
                // below use ToObject's default serializer, so the outer serializer's converters
                // don't apply to their fields.
                switch (eventType.ToObject<EventType>(serializer))
                {
                    case EventType.EnrollmentComplete:
                        return jToken.ToObject<EnrollmentCompleteEvent>();
                    case EventType.KeyguardDismissed:
                        return jToken.ToObject<KeyguardDismissedEvent>();
                    case EventType.KeyguardSecured:
                        return jToken.ToObject<KeyguardSecuredEvent>();
                    case EventType.LogBufferSizeCritical:
                        return jToken.ToObject<LogBufferSizeCriticalEvent>();
                    case EventType.LoggingStarted:
                        return jToken.ToObject<LoggingStartedEvent>();
                    case EventType.LoggingStopped:
                        return jToken.ToObject<LoggingStoppedEvent>();
                    case EventType.LostModeLocation:
                        return jToken.ToObject<LostModeLocationEvent>();
                    case EventType.LostModeOutgoingPhoneCall:
                        return jToken.ToObject<LostModeOutgoingPhoneCallEvent>();
                    case EventType.StopLostModeUserAttempt:
                        return jToken.ToObject<StopLostModeUserAttemptEvent>();
                    case EventType.OsShutdown:
                        return jToken.ToObject<OsShutdownEvent>();
                    case EventType.WipeFailure:
                        return jToken.ToObject<WipeFailureEvent>();
                    case EventType.UserRestrictionAdded:
                        return jToken.ToObject<UserRestrictionAddedEvent>();
                    case EventType.UserRestrictionRemoved:
                        return jToken.ToObject<UserRestrictionRemovedEvent>();
                    // This exception is caught in ReadJson, which drops the item.
                    default:
                        throw new NotSupportedException();
                }
            }
            // Reached when "eventType" is missing or is not a scalar value.
            throw new AndroidDevicesManagementException("Read item is not a usage log event");
        }
    }
}
