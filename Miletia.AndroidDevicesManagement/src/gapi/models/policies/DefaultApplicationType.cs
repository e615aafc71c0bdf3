using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Maps the kinds of default application, browser or dialer, to their JSON strings.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DefaultApplicationType
    {
        [EnumMember(Value = "DEFAULT_APPLICATION_TYPE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "DEFAULT_BROWSER")]
        DefaultBrowser,
        [EnumMember(Value = "DEFAULT_DIALER")]
        DefaultDialer,
    }
}
