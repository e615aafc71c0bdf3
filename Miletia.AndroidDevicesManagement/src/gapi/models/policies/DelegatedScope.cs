using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Lists the scopes that can be delegated as enum members written and read as their EnumMember
    /// strings by StringEnumConverter.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DelegatedScope
    {
        [EnumMember(Value = "DELEGATED_SCOPE_UNSPECIFIED")]
        Unspecified,
        /// <summary>
        /// The member name is longer than its JSON string: CertificateInstallation travels as
        /// CERT_INSTALL.
        /// </summary>
        [EnumMember(Value = "CERT_INSTALL")]
        CertificateInstallation,
        [EnumMember(Value = "MANAGED_CONFIGURATIONS")]
        ManagedConfigurations,
        [EnumMember(Value = "BLOCK_UNINSTALL")]
        BlockUninstall,
        [EnumMember(Value = "PERMISSION_GRANT")]
        PermissionGrant,
        [EnumMember(Value = "PACKAGE_ACCESS")]
        PackageAccess,
        [EnumMember(Value = "ENABLE_SYSTEM_APP")]
        EnableSystemApp,
        /// <summary>
        /// NetworkActivityLogs and SecurityLogs use the same JSON strings as the matching LogType
        /// members.
        /// </summary>
        [EnumMember(Value = "NETWORK_ACTIVITY_LOGS")]
        NetworkActivityLogs,
        [EnumMember(Value = "SECURITY_LOGS")]
        SecurityLogs,
    }
}
