using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Device security posture, ordered from no added risk to potentially compromised.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DevicePosture
    {
        /// <summary>
        /// Default value; not the same as SECURE.
        /// </summary>
        [EnumMember(Value = "POSTURE_UNSPECIFIED")]
        Unspecified, // Unspecified.
        [EnumMember(Value = "SECURE")]
        Secure, // No additional security risk aside from the security risk associated with the management mode.
        /// <summary>
        /// The SecurityRisk values say why the device is at risk.
        /// </summary>
        [EnumMember(Value = "AT_RISK")]
        AtRisk, // Device correctness can't be verified. Device is at risk due to presence of security risks.
        [EnumMember(Value = "POTENTIALLY_COMPROMISED")]
        PotentiallyCompromised, // Device is potentially compromised. Device may not be in a fully trusted state but there can still be benefit in using the device.
    }
}
