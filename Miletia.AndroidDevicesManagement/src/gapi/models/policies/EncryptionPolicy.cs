using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Maps encryption policy choices to their JSON strings, so EnabledWithPassword is written as
    /// ENABLED_WITH_PASSWORD.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EncryptionPolicy
    {
        [EnumMember(Value = "ENCRYPTION_POLICY_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "ENABLED_WITHOUT_PASSWORD")]
        EnabledWithoutPassword,
        [EnumMember(Value = "ENABLED_WITH_PASSWORD")]
        EnabledWithPassword,
    }
}
