using Newtonsoft.Json;
using System.Collections.Generic;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Policy for an individual app.
    /// </summary>
    [System.Serializable]
    public class ApplicationPolicy
    {
        /// <summary>
        /// The package name of the application.
        /// </summary>
        [JsonProperty(PropertyName = "packageName")]
        public string PackageName { get; set; }

        /// <summary>
        /// The type of installation to perform.
        /// </summary>
        [JsonProperty(PropertyName = "installType")]
        public InstallType InstallType { get; set; }

        /// <summary>
        /// Whether the app is allowed to lock itself in full-screen mode.
        /// </summary>
        [JsonProperty(PropertyName = "lockTaskAllowed")]
        [System.Obsolete]
        public bool LockTaskAllowed { get; set; }

        /// <summary>
        /// The default policy for all permissions requested by the app.
        /// If specified, this overrides the policy-level default permission policy which applies
        /// to all apps.
        /// </summary>
        [JsonProperty(PropertyName = "defaultPermissionPolicy")]
        public PermissionPolicy DefaultPermissionPolicy { get; set; }

        /// <summary>
        /// Explicit permission grants or denials for the app.These values override the <see cref="DefaultPermissionPolicy"/>
        /// and permission grants set in the policy object.
        /// </summary>
        [JsonProperty(PropertyName = "permissionGrants")]
        public PermissionGrant[] PermissionGrants { get; set; }

        /// <summary>
        /// Managed configuration applied to the app.The format for the configuration is dictated by the
        /// <see cref="ManagedProperty.Key"/> values supported by the app.
        /// Each field name in the managed configuration must match the key field of the <see cref="ManagedProperty"/>.
        /// The field value must be compatible with the <see cref="ManagedProperty.Type"/> type:
        /// 
        /// <see cref="ManagedPropertyType.Bool"/> BOOL
        /// <see cref="ManagedPropertyType.Integer"/> INTEGER
        /// <see cref="ManagedPropertyType.String"/> STRING
        /// <see cref="ManagedPropertyType.Choice"/> STRING
        /// <see cref="ManagedPropertyType.Hidden"/> STRING
        /// <see cref="ManagedPropertyType.StringArray"/> Array of STRING
        /// </summary>
        [JsonProperty(PropertyName = "managedConfiguration")]
        public IDictionary<string, object> ManagedConfiguration { get; set; }

        /// <summary>
        /// Whether the app is disabled. When disabled, the app data is still preserved.
        /// </summary>
        [JsonProperty(PropertyName = "disabled")]
        public bool Disabled { get; set; }

        /// <summary>
        /// The minimum version of the app that runs on the device.If set, the device attempts to
        /// update the app to at least this version code.
        /// </summary>
        [JsonProperty(PropertyName = "minimumVersionCode")]
        public int MinimumVersionCode { get; set; }

        /// <summary>The scopes delegated to the app from Android Device Policy</summary>
        [JsonProperty(PropertyName = "delegatedScopes")]
        public DelegatedScope[] DelegatedScopes { get; set; }

        /// <summary>
        /// Managed configuration template for the app.
        /// </summary>
        [JsonProperty(PropertyName = "managedConfigurationTemplate")]
        public ManagedConfigurationTemplate ManagedConfigurationTemplate { get; set; }

        /// <summary>IDs of the tracks the app is allowed to install (the app must have access to them)</summary>
        [JsonProperty(PropertyName = "accessibleTrackIds")]
        public string[] AccessibleTrackIds { get; set; }

        /// <summary>
        /// Whether the app is allowed to communicate across the work and personal profiles.
        /// </summary>
        [JsonProperty(PropertyName = "connectedWorkAndPersonalApp")]
        public ConnectedWorkAndPersonalApp ConnectedWorkAndPersonalApp { get; set; }

        /// <summary>The app's auto-update mode</summary>
        [JsonProperty(PropertyName = "autoUpdateMode")]
        public AutoUpdateMode AutoUpdateMode { get; set; }

        /// <summary>Optional. Deprecated. Use roleType instead.</summary>
        [JsonProperty(PropertyName = "extensionConfig")]
        [System.Obsolete]
        public ExtensionConfig ExtensionConfig { get; set; }

        /// <summary>
        /// Configures whether the app should be exempted from the network lockdown of the always-on VPN.
        /// </summary>
        [JsonProperty(PropertyName = "alwaysOnVpnLockdownExemption")]
        public AlwaysOnVpnLockdownExemption AlwaysOnVpnLockdownExemption { get; set; }

        /// <summary>Whether the app will opt out of showing a widget on the work profile.</summary>
        [JsonProperty(PropertyName = "workProfileWidgets")]
        public WorkProfileWidgets WorkProfileWidgets { get; set; }

        /// <summary>The roles that are given to the KIOSK app.</summary>
        [JsonProperty(PropertyName = "roles")]
        public Role[] Roles { get; set; }

        /// <summary>
        /// The signing key certificates of the app.
        /// </summary>
        [JsonProperty(PropertyName = "signingKeyCerts")]
        public ApplicationSigningKeyCert[] SigningKeyCerts { get; set; }

        /// <summary>The user control settings for the KIOSK app.</summary>
        [JsonProperty(PropertyName = "userControlSettings")]
        public UserControlSettings UserControlSettings { get; set; }

        /// <summary>The constraints for installing the app.</summary>
        [JsonProperty(PropertyName = "installConstraint")]
        public InstallConstraint[] InstallConstraint { get; set; }

        /// <summary>Custom configurations associated with a managed app.</summary>
        [JsonProperty(PropertyName = "customAppConfig")]
        public CustomAppConfig CustomAppConfig { get; set; }

        /// <summary>
        /// The credential provider policy of the app.
        /// </summary>
        [JsonProperty(PropertyName = "credentialProviderPolicy")]
        public CredentialProviderPolicy CredentialProviderPolicy { get; set; }

        /// <summary>The preferential network (e.g. work only) id used for this application.</summary>
        [JsonProperty(PropertyName = "preferentialNetworkId")]
        public string PreferentialNetworkId { get; set; }

        /// <summary>The install priority of the app.</summary>
        [JsonProperty(PropertyName = "installPriority")]
        public int InstallPriority { get; set; }
    }
}
