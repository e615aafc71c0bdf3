/*
 * Maps the Bluetooth sharing choice to JSON strings, so Allowed is written as
 * BLUETOOTH_SHARING_ALLOWED.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum BluetoothSharing
    {
        [EnumMember(Value = "BLUETOOTH_SHARING_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "BLUETOOTH_SHARING_ALLOWED")]
        Allowed,
        [EnumMember(Value = "BLUETOOTH_SHARING_DISALLOWED")]
        Disallowed,
    }
}
