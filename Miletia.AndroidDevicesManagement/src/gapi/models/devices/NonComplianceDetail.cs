using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// One policy setting the device does not comply with. PackageName, FieldPath, CurrentValue and
    /// the installation and specific reason fields are optional and depend on the setting and
    /// reason. Callers should expect null or default values.
    /// </summary>
    [System.Serializable]
    public class NonComplianceDetail
    {
        /// <summary>
        /// 	The name of the policy setting. This is the JSON field name of a top-level Policy
        /// field.
        /// </summary>
        [JsonProperty(PropertyName = "settingName")]
        public string SettingName { get; set; }

        /// <summary>
        ///  	The reason the device is not in compliance with the setting.
        /// </summary>
        [JsonProperty(PropertyName = "nonComplianceReason")]
        public NonComplianceReason NonComplianceReason { get; set; }

        /// <summary>
        /// The package name indicating which app is out of compliance, if applicable.
        /// </summary>
        [JsonProperty(PropertyName = "packageName")]
        public string PackageName { get; set; }

        /// <summary>
        /// For settings with nested fields, if a particular nested field is out of compliance,
        /// this specifies the full path to the offending field. The path is formatted in the
        /// same way the policy JSON field would be referenced in JavaScript, that is: 1) For
        /// object-typed fields, the field name is followed by a dot then by a subfield name.
        /// 2) For array-typed fields, the field name is followed by the array index enclosed
        /// in brackets. For example, to indicate a problem with the url field in the externalData
        /// field in the 3rd application, the path would be applications[2].externalData.url
        /// </summary>
        [JsonProperty(PropertyName = "fieldPath")]
        public string FieldPath { get; set; }

        /// <summary>
        /// If the policy setting could not be applied, the current value of the setting on
        /// the device.
        /// </summary>
        [JsonProperty(PropertyName = "currentValue")]
        public string CurrentValue { get; set; }

        /// <summary>
        /// If package_name is set and the non-compliance reason is APP_NOT_INSTALLED or APP_NOT_UPDATED,
        /// the detailed reason the app cannot be installed.
        /// </summary>
        [JsonProperty(PropertyName = "installationFailureReason")]
        public InstallationFailureReason InstallationFailureReason { get; set; }

        /// <summary>
        /// The policy-specific context that explains in more detail why a device is out of
        /// compliance with a specific subset of policy-related settings.
        /// </summary>
        [JsonProperty(PropertyName = "specificNonComplianceReason")]
        public SpecificNonComplianceReason SpecificNonComplianceReason { get; set; }

        /// <summary>
        /// Additional context relevant to the SpecificNonComplianceReason.
        /// </summary>
        [JsonProperty(PropertyName = "specificNonComplianceContext")]
        public SpecificNonComplianceContext SpecificNonComplianceContext { get; set; }
    }
}
