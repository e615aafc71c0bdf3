using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Lists the lock-screen features that can be disabled, each written and read in JSON as its
    /// EnumMember string.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum KeyguardDisabledFeature
    {
        [EnumMember(Value = "KEYGUARD_DISABLED_FEATURE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "CAMERA")]
        Camera,
        [EnumMember(Value = "NOTIFICATIONS")]
        Notifications,
        [EnumMember(Value = "UNREDACTED_NOTIFICATIONS")]
        UnredactedNotifications,
        [EnumMember(Value = "TRUST_AGENTS")]
        TrustAgents,
        /// <summary>
        /// The member names are not prefixed consistently: DisableFingerprint and
        /// DisableRemoteInput carry DISABLE_ in JSON, while Face, Iris and Biometrics do not.
        /// </summary>
        [EnumMember(Value = "DISABLE_FINGERPRINT")]
        DisableFingerprint,
        [EnumMember(Value = "DISABLE_REMOTE_INPUT")]
        DisableRemoteInput,
        [EnumMember(Value = "FACE")]
        Face,
        [EnumMember(Value = "IRIS")]
        Iris,
        [EnumMember(Value = "BIOMETRICS")]
        Biometrics,
        /// <summary>
        /// AllFeatures is the last member, with integer value 10.
        /// </summary>
        [EnumMember(Value = "ALL_FEATURES")]
        AllFeatures,
    }
}
