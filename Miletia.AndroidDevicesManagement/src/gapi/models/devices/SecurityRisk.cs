using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// The reason behind an AT_RISK or POTENTIALLY_COMPROMISED posture.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SecurityRisk
    {
        /// <summary>
        /// Default value when no risk is given.
        /// </summary>
        [EnumMember(Value = "SECURITY_RISK_UNSPECIFIED")]
        Unspecified, // Unspecified.
        [EnumMember(Value = "UNKNOWN_OS")]
        UnknownOs, // The device is running an unknown OS.
        [EnumMember(Value = "COMPROMISED_OS")]
        CompromisedOs, // The device is running a compromised OS.
        /// <summary>
        /// No evaluation was possible, which is different from finding a compromised OS.
        /// </summary>
        [EnumMember(Value = "HARDWARE_BACKED_EVALUATION_FAILED")]
        HardwareBackedEvaluationFailed, // Device attestation is not supported or device attestation detected an unexpected error, so no evaluation is possible.
    }
}
