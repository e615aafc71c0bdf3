using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.commands
{
    /// <summary>
    /// Read and written as the EnumMember text, not the member name. A code from the service that
    /// is not listed here makes deserialization throw, so new service codes must be added before
    /// they arrive.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CommandErrorCode
    {
        /// <summary>
        /// First member, so default(CommandErrorCode) and any unset field are sent as this code.
        /// </summary>
        [EnumMember(Value = "COMMAND_ERROR_CODE_UNSPECIFIED")]
        Unspecified, // Unspecified value.
        [EnumMember(Value = "UNKNOWN")]
        Unknown, // Unknown error.
        [EnumMember(Value = "API_LEVEL")]
        ApiLevel, // The Android version is too low to support the command.
        [EnumMember(Value = "MANAGEMENT_MODE")]
        ManagementMode, // The device is not in the correct management mode to receive the command.
        [EnumMember(Value = "INVALID_VALUE")]
        InvalidValue, // The command has an arg specified that is not valid for the command.
        [EnumMember(Value = "UNSUPPORTED")]
        Unsupported, // The device does not support the command.
        [EnumMember(Value = "DEVICE_STATE_INCOMPATIBLE")]
        DeviceStateIncompatible, // The command is not allowed with the device's state.
    }
}
