using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// A rule declaring which mitigating actions to take when a device is not compliant with its policy.
    /// </summary>
    [System.Obsolete]
    [System.Serializable]
    public class ComplianceRule
    {
        /// <summary>
        /// If set to true, the rule includes a mitigating action to disable apps so that
        /// the device is effectively disabled, but app data is preserved.
        /// </summary>
        [JsonProperty(PropertyName = "disableApps")]
        public bool DisableApps { get; set; }

        /// <summary>
        /// The package names to disable, if <see cref="DisableApps"/> is set to true.
        /// </summary>
        [JsonProperty(PropertyName = "packageNamesToDisable")]
        public string[] PackageNamesToDisable { get; set; }

        /// <summary>
        /// A condition which causes the rule to be applied.
        /// </summary>
        [JsonProperty(PropertyName = "nonComplianceDetailCondition")]
        public NonComplianceDetailCondition NonComplianceDetailCondition { get; set; }

        /// <summary>
        /// A condition which causes the rule to be applied.
        /// </summary>
        [JsonProperty(PropertyName = "apiLevelCondition")]
        public ApiLevelCondition ApiLevelCondition { get; set; }
    }
}
