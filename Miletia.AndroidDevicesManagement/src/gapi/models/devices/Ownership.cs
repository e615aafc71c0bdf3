using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Who owns the device.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Ownership
    {
        /// <summary>
        /// Default value; an unset owner is written as this code.
        /// </summary>
        [EnumMember(Value = "OWNERSHIP_UNSPECIFIED")]
        Unspecified, // Ownership not set.
        [EnumMember(Value = "COMPANY_OWNED")]
        CompanyOwned, // Device owned by the company as part of a corporate deployment.
        [EnumMember(Value = "PERSONALLY_OWNED")]
        PersonallyOwned, // Device is owned by an individual.
    }
}
