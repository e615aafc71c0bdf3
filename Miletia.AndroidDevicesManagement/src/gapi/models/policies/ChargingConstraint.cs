/*
 * Converts the charging requirement for installs between JSON strings and enum members through the
 * EnumMember values.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ChargingConstraint
    {
        [EnumMember(Value = "CHARGING_CONSTRAINT_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "CHARGING_NOT_REQUIRED")]
        ChargingNotRequired,
        [EnumMember(Value = "INSTALL_ONLY_WHEN_CHARGING")]
        InstallOnlyWhenCharging,
    }
}
