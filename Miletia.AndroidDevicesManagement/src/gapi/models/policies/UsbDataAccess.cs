/*
 * Sets USB access to allow data transfer, block only file transfer, or block all data transfer.
 * StringEnumConverter maps each value to its EnumMember string.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UsbDataAccess
    {
        [EnumMember(Value = "USB_DATA_ACCESS_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "ALLOW_USB_DATA_TRANSFER")]
        AllowUsbDataTransfer,
        [EnumMember(Value = "DISALLOW_USB_FILE_TRANSFER")]
        DisallowUsbFileTransfer,
        [EnumMember(Value = "DISALLOW_USB_DATA_TRANSFER")]
        DisallowUsbDataTransfer
    }
}
