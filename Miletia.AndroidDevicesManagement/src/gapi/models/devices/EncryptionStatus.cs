using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Encryption state reported by the device.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EncryptionStatus
    {
        /// <summary>
        /// Default value; not the same as UNSUPPORTED.
        /// </summary>
        [EnumMember(Value = "ENCRYPTION_STATUS_UNSPECIFIED")]
        Unspecified, // Unspecified.
        [EnumMember(Value = "UNSUPPORTED")]
        Unsupported, // Encryption is unsupported.
        [EnumMember(Value = "INACTIVE")]
        Inactive, // Encryption is supported but not currently active.
        [EnumMember(Value = "ACTIVATING")]
        Activating, // Encryption is activating.
        [EnumMember(Value = "ACTIVE")]
        Active, // Encryption is active.
        /// <summary>
        /// This and ACTIVE_PER_USER are also active, so a check for ACTIVE alone misses them.
        /// </summary>
        [EnumMember(Value = "ACTIVE_DEFAULT_KEY")]
        ActiveDefaultKey, // Encryption is active, but is using an unauthenticated default key.
        /// <summary>
        /// The C# name differs in case from the wire code; only the EnumMember text matters in
        /// JSON.
        /// </summary>
        [EnumMember(Value = "ACTIVE_PER_USER")]
        ActivePeruser, // Encryption is active and the encryption key is tied to the user or profile.
    }
}
