using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Maps whether a fallback to the default connection is allowed to JSON strings, writing the
    /// EnumMember value for each member instead of its C# name.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum FallbackToDefaultConnection
    {
        [EnumMember(Value = "FALLBACK_TO_DEFAULT_CONNECTION_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "FALLBACK_TO_DEFAULT_CONNECTION_ALLOWED")]
        FallbackToDefaultConnectionAllowed,
        [EnumMember(Value = "FALLBACK_TO_DEFAULT_CONNECTION_DISALLOWED")]
        FallbackToDefaultConnectionDisallowed,
    }
}
