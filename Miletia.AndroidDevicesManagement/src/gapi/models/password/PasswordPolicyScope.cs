using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.password
{
    /// <summary>
    /// What a password policy applies to.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PasswordPolicyScope
    {
        /// <summary>
        /// Default value; the code does not say which scope then applies.
        /// </summary>
        [EnumMember(Value = "SCOPE_UNSPECIFIED")]
        Unspecified, // Scope not specified.
        [EnumMember(Value = "SCOPE_DEVICE")]
        Device, // The policy applies to the entire device.
        /// <summary>
        /// Covers only the work profile, not the whole device.
        /// </summary>
        [EnumMember(Value = "SCOPE_PROFILE")]
        Profile, // The policy applies to work profile.
    }
}
