/*
 * Lists the battery plugged modes as enum members that are written and read as their EnumMember
 * strings.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum BatteryPluggedMode
    {
        [EnumMember(Value = "BATTERY_PLUGGED_MODE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "AC")]
        Ac,
        [EnumMember(Value = "USB")]
        Usb,
        [EnumMember(Value = "WIRELESS")]
        Wireless,
    }
}
