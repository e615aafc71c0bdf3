/*
 * Upgrade state of an enterprise, read from and written to JSON as the EnumMember strings below.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.enterprises
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnterpriseUpgradeState
    {
        /// <summary>
        /// Zero, so it is the enum's default value.
        /// </summary>
        [EnumMember(Value = "UPGRADE_STATE_UNSPECIFIED")]
        Unspecified, // Unspecified.
        [EnumMember(Value = "UPGRADE_STATE_SUCCEEDED")]
        Succeeded, // The upgrade was successful.
    }
}
