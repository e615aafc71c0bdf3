using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Converts log types between JSON strings and enum members, using the same EnumMember strings
    /// as the matching DelegatedScope members.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum LogType
    {
        [EnumMember(Value = "LOG_TYPE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "SECURITY_LOGS")]
        SecurityLogs,
        [EnumMember(Value = "NETWORK_ACTIVITY_LOGS")]
        NetworkActivityLogs,
    }
}
