using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models
{
    /// <summary>
    /// JSON uses the EnumMember texts, for example Disallowed becomes "PERSONAL_USAGE_DISALLOWED".
    /// Unspecified is 0, which is the value of an unset field.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AllowPersonalUsage
    {
        /// <summary>
        /// Unspecified. Defaults to PERSONAL_USAGE_ALLOWED.
        /// </summary>
        [EnumMember(Value = "ALLOW_PERSONAL_USAGE_UNSPECIFIED")]
        Unspecified,

        /// <summary>
        /// Default value.
        /// </summary>
        [EnumMember(Value = "PERSONAL_USAGE_ALLOWED")]
        Allowed,

        /// <summary>
        /// Personal usage is disallowed on the entire device, including in managed apps if the device has a managed profile.
        /// - For fully managed devices, setting this value will cause personal apps not to run.
        ///   This value is not allowed on corporate-owned devices with a work profile.
        /// - For corporate-owned devices with a work profile, the personal profile is suspended.
        /// </summary>
        [EnumMember(Value = "PERSONAL_USAGE_DISALLOWED")]
        Disallowed
    }
}
