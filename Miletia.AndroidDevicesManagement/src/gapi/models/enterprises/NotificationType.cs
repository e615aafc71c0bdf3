using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.enterprises
{
    /// <summary>
    /// The notification types used for enterprise messages.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum NotificationType
    {
        /// <summary>
        /// The service does not accept this value, yet it is default(T), so an unset field is
        /// written as it.
        /// </summary>
        [EnumMember(Value = "NOTIFICATION_TYPE_UNSPECIFIED")]
        Unspecified, // This value is disallowed.
        [EnumMember(Value = "ENROLLMENT")]
        Enrollment, // A notification of a device enrolling with Android Device Policy.
        /// <summary>
        /// Kept so that older payloads with this code still deserialize; using it in code gives an
        /// Obsolete warning.
        /// </summary>
        [EnumMember(Value = "COMPLIANCE_REPORT")]
        [Obsolete]
        ComplianceReport, // Deprecated and unused.
        /// <summary>
        /// One report carries software, hardware and display data together.
        /// </summary>
        [EnumMember(Value = "STATUS_REPORT")]
        StatusReport, // Device status report containing a SoftwareInfo, HardwareStatus and DisplayInfo instance.
        [EnumMember(Value = "COMMAND")]
        Command, // A notification of the completion of a DevicesCommand.
        [EnumMember(Value = "USAGE_LOGS")]
        UsageLogs, // Usage logs uploaded from the device.
        /// <summary>
        /// Reports both success and failure, so the upgrade result must be read from the payload.
        /// </summary>
        [EnumMember(Value = "ENTERPRISE_UPGRADE")]
        EnterpriseUpgrade, // Notification of the success or failure of an EnterprisesUpgrade.
    }
}
