/*
 * Holds a subscription state, serialized through StringEnumConverter. The member ResourcesError
 * maps to RESOURCE_ERROR, so its C# and wire spellings differ.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.subscriptions
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SubscriptionState
    {
        [EnumMember(Value = "STATE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "ACTIVE")]
        Active,
        [EnumMember(Value = "RESOURCE_ERROR")]
        ResourcesError
    }
}
