namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    /// Pairs one top-level setting name with block or wipe actions. Nothing here checks which of
    /// the actions are set.
    /// </summary>
    [System.Serializable()]
    public class PolicyEnforcementRule {
        /// <summary>
        ///An action to block access to apps and data on a fully managed device or in a work
        ///profile. This action also triggers a user-facing notification with information
        ///on how to fix the compliance issue.
        /// </summary>
        [JsonProperty(PropertyName = "blockAction")]
        public BlockAction BlockAction {
            get;
            set;
        }
        
        /// <summary>
        ///An action to reset a fully managed device or delete a work profile.
        /// </summary>
        [JsonProperty(PropertyName="wipeAction")]
        public WipeAction WipeAction {
            get;
            set;
        }
        
        /// <summary>
        ///The top-level policy to enforce. For example, applications or passwordPolicies.
        /// </summary>
        [JsonProperty(PropertyName="settingName")]
        public string SettingName {
            // A plain string that is not checked against the real names of Policy fields.
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
