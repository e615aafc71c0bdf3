/*
 * Models device commands as JSON payloads. An abstract base holds the fields common to every
 * command, and each subclass fixes its command type through the protected constructor and adds its
 * own params and status objects. The type is serialized from a private field under "type" and
 * exposed only through a read-only property, so it cannot change after construction.
 */
using Google.Apis.Json;
using Newtonsoft.Json;
using System;
using Miletia.AndroidDevicesManagement.gapi.models.operations;

namespace Miletia.AndroidDevicesManagement.gapi.models.commands
{
    [Serializable]
    public abstract class DeviceCommand : IOperationMetadata
    {
        /// <summary>
        /// JsonProperty on a private field lets Newtonsoft read and write it without a public
        /// setter. Because the getter-only Type is JsonIgnore'd, "type" appears only once in the
        /// JSON.
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        private CommandType _type;

        [JsonIgnore]
        public CommandType Type
        {
            get { return _type; }
        }

        /// <summary>
        /// DefaultValueHandling.Ignore omits this field when it holds default(DateTime), so an
        /// unset time is not sent. The RFC3339 converter formats any value that is set.
        /// </summary>
        [JsonProperty(PropertyName = "createTime", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [JsonConverter(typeof(RFC3339DateTimeConverter))]
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// The default of a nullable TimeSpan is null, so an unset duration is left out of the
        /// JSON.
        /// </summary>
        [JsonProperty(PropertyName = "duration", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [JsonConverter(typeof(DurationConverter))]
        public TimeSpan? Duration { get; set; }

        [JsonProperty(PropertyName = "userName", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Username { get; set; }

        /// <summary>
        /// Left out whenever ErrorCode equals the enum's default value.
        /// </summary>
        [JsonProperty(PropertyName = "errorCode", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public CommandErrorCode ErrorCode { get; set; }

        /// <summary>
        /// Protected so that only subclasses can choose the command type.
        /// </summary>
        protected DeviceCommand(CommandType commandType)
        {
            _type = commandType;
        }
    }

    public class RebootDeviceCommand : DeviceCommand
    {
        public RebootDeviceCommand()
            : base(CommandType.Reboot)
        { }
    }

    public class RelinquishOwnershipDeviceCommand : DeviceCommand
    {
        public RelinquishOwnershipDeviceCommand()
            : base(CommandType.RelinquishOwnership)
        { }
    }

    public class LockDeviceCommand : DeviceCommand
    {
        public LockDeviceCommand()
            : base(CommandType.Lock)
        { }
    }

    public class ResetPasswordDeviceCommand : DeviceCommand
    {
        public ResetPasswordDeviceCommand()
            : base(CommandType.ResetPassword)
        { }

        [JsonProperty(PropertyName = "newPassword")]
        public string NewPassword { get; set; }

        [JsonProperty(PropertyName = "resetPasswordFlags")]
        public ResetPasswordFlag[] ResetPasswordFlags { get; set; }
    }

    /// <summary>
    /// The params object carries the package names to clear, and the status object carries the
    /// per-package results.
    /// </summary>
    public class ClearAppsDataDeviceCommand : DeviceCommand
    {
        public ClearAppsDataDeviceCommand()
            : base(CommandType.ClearAppData)
        { }

        [JsonProperty(PropertyName = "clearAppsDataParams")]
        public ClearAppsDataParams ClearAppsDataParams { get; set; }

        [JsonProperty(PropertyName = "clearAppsDataStatus")]
        public ClearAppsDataStatus ClearAppsDataStatus { get; set; }
    }

    public class StartLostModeDeviceCommand : DeviceCommand
    {
        public StartLostModeDeviceCommand()
            : base(CommandType.StartLostMode)
        { }

        [JsonProperty(PropertyName = "startLostModeParams")]
        public StartLostModeParams StartLostModeParams { get; set; }

        [JsonProperty(PropertyName = "startLostModeStatus")]
        public StartLostModeStatus StartLostModeStatus { get; set; }
    }

    public class StopLostModeDeviceCommand : DeviceCommand
    {
        public StopLostModeDeviceCommand()
            : base(CommandType.StopLostMode)
        { }

        [JsonProperty(PropertyName = "stopLostModeParams")]
        public StopLostModeParams StopLostModeParams { get; set; }

        [JsonProperty(PropertyName = "stopLostModeStatus")]
        public StopLostModeStatus StopLostModeStatus { get; set; }
    }
}
