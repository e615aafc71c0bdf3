/*
 * Severity levels exchanged with the API as JSON strings, mapped to members through the EnumMember
 * values.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Severity
    {
        /// <summary>
        /// Zero, so it is the enum's default value.
        /// </summary>
        [EnumMember(Value = "SEVERITY_UNSPECIFIED")]
        Unspecified, // Unspecified value.
        [EnumMember(Value = "INFO")]
        Info, // Information about internal system state.
        [EnumMember(Value = "ERROR")]
        Error, // Error information.
    }
}
