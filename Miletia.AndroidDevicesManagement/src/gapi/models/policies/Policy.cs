/*
 * Holds a device policy as a plain data object for Newtonsoft.Json, which maps each serialized
 * member to the camelCase key named in its JsonProperty attribute. Nearly every member is an
 * auto-property with no logic: strings, bools, an int, arrays, a loose dictionary and nested model
 * objects. Each keeps its default of null, false or 0 until it is set in code or read from JSON.
 * MaximumTimeToLock is the one computed member: it is JsonIgnore'd and converts to and from a
 * private string field that carries the JsonProperty, so JSON holds milliseconds as text while
 * code works in whole seconds. Apart from that pair, no member reads another.
 */
namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///A policy defines the device configuration and is applied to a device or a user.
    /// </summary>
    [System.Serializable()]
    public class Policy {
        
        /// <summary>
        /// The auto-property has no initializer, so it stays null until it is assigned or filled
        /// from JSON.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name {
            // The plain strings here are passed through with no checks.
            get;
            set;
        }
        
        /// <summary>
        /// This is kept as a string, so whatever is assigned, including null, is what gets
        /// serialized. Nothing in this class compares or orders version values.
        /// </summary>
        [JsonProperty(PropertyName = "version")]
        public string Version {
            get;
            set;
        }

        /// <summary>
        /// Policy applied to apps.
        /// </summary>
        [JsonProperty(PropertyName = "applications")]
        public ApplicationPolicy[] Applications {
            // A JSON array under "applications" becomes this array. A missing key leaves it null
            // rather than empty, so a loop over it needs a null guard.
            get;
            set;
        }

        /// <summary>
        /// The wire value is a string of milliseconds. It is kept private so that callers only see
        /// whole seconds through MaximumTimeToLock.
        /// </summary>
        [JsonProperty(PropertyName = "maximumTimeToLock")]
        private string _maximumTimeToLock;
        
        /// <summary>
        ///Maximum time in seconds for user activity until the device will lock. A value of 0 means there is no restriction.
        /// </summary>
        [JsonIgnore()]
        public int MaximumTimeToLock {
            // Reads the stored millisecond string as whole seconds.
            get{
                // The string is parsed again on every read, so there is no cached value and a
                // field filled by JSON shows up on the next read. For example, "30000" reads as
                // 30. A decimal text such as "1500.0" or a suffixed one such as "30s" fails the
                // parse. Negative text keeps its sign, so "-1500" rounds half to even to -2.
                long milliseconds;
                // A null, empty or non-numeric string reads as 0, the same as "no restriction".
                if (!long.TryParse(_maximumTimeToLock, out milliseconds)){
                    // Text written by the setter is a whole multiple of 1000 in plain digits, so
                    // it parses back unchanged. For example, 45 becomes "45000" and reads as 45
                    // again. This branch is therefore reached when the field was never set or when
                    // JSON supplied text that is not an integer within the long range.
                    return 0;
                }
                // Math.Round defaults to rounding half to even. For example, "1500" gives 2,
                // "2500" gives 2 and "61499" gives 61.
                return (int) System.Math.Round((double) milliseconds / 1000);
            }
            // Stores seconds as a millisecond string. For example, 30 is stored as "30000".
            set{
                // The product is computed in int arithmetic before it is formatted.
                var milliseconds = value * 1000;
                // Uses the current culture. Plain integers format as digits, with a leading '-'
                // when negative.
                _maximumTimeToLock = string.Format("{0}", milliseconds);
            }
        }
        
        /// <summary>
        /// Non-nullable bools are always present on the object, and unset means false.
        /// </summary>
        [JsonProperty(PropertyName = "screenCaptureDisabled")]
        public bool ScreenCaptureDisabled {
            // Under default Json.NET settings a false value is still written as the key with
            // false, not left out of the output.
            get;
            set;
        }
        
        [JsonProperty(PropertyName = "cameraDisabled")]
        [System.Obsolete()]
        public bool CameraDisabled {
            // Obsolete properties give compiler warnings when used, but they still serialize under
            // their JSON names.
            get;
            // CameraAccess further down is a separate member with its own key. Nothing in this
            // class keeps the two in step.
            set;
        }

        /// <summary>
        ///Disabled keyguard customizations, such as widgets.
        /// </summary>
        [JsonProperty(PropertyName = "keyguardDisabledFeatures")]
        public KeyguardDisabledFeature[] KeyguardDisabledFeatures {
            // This is independent of the KeyguardDisabled bool further down. Setting one does not
            // change the other.
            get;
            set;
        }

        /// <summary>
        ///The default permission policy for runtime permission requests.
        /// </summary>
        [JsonProperty(PropertyName = "defaultPermissionPolicy")]
        public PermissionPolicy DefaultPermissionPolicy {
            // Nothing in this class sets any precedence between this default and the
            // per-permission entries in PermissionGrants.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="persistentPreferredActivities")]
        public PersistentPreferredActivity PersistentPreferredActivities {
            // The key is plural but the property holds a single PersistentPreferredActivity
            // object, not an array.
            get;
            set;
        }

        /// <summary>
        ///The network-level configuration settings for an Open Network Configuration.
        /// </summary>
        [JsonProperty(PropertyName = "openNetworkConfiguration")]
        public IDictionary<string, object> OpenNetworkConfiguration {
            // A loose map of names to objects, so its structure is not checked at this level.
            get;
            // When Json.NET fills this from JSON, nested objects and arrays arrive as JObject and
            // JArray values rather than typed models. Primitives arrive as long, double, string or
            // bool, so readers must cast or convert each value.
            set;
        }
        
        [JsonProperty(PropertyName="systemUpdate")]
        public SystemUpdate SystemUpdate {
            // If left null, this is written as "systemUpdate": null under default Json.NET
            // settings rather than omitted.
            get;
            set;
        }
        
        [JsonProperty(PropertyName = "accountTypesWithManagementDisabled")]
        public string[] AccountTypesWithManagementDisabled {
            // Entries are sent as given. Duplicates and empty strings are neither removed nor
            // rejected here.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="addUserDisabled")]
        public bool AddUserDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="adjustVolumeDisabled")]
        public bool AdjustVolumeDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="factoryResetDisabled")]
        public bool FactoryResetDisabled {
            // Like the other plain bools, a payload cannot tell an unset value from an explicit
            // false.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="installAppsDisabled")]
        public bool InstallAppsDisabled {
            // This is a separate key from UninstallAppsDisabled. Neither flag sets or clears the
            // other.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="mountPhysicalMediaDisabled")]
        public bool MountPhysicalMediaDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="modifyAccountsDisabled")]
        public bool ModifyAccountsDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="safeBootDisabled")]
        [System.Obsolete()]
        public bool SafeBootDisabled {
            // The Obsolete attribute has no message, so the compiler warning names only the
            // member. The value still reaches JSON.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="uninstallAppsDisabled")]
        public bool UninstallAppsDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="statusBarDisabled")]
        [System.Obsolete()]
        public bool StatusBarDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="keyguardDisabled")]
        public bool KeyguardDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="minimumApiLevel")]
        public int MinimumApiLevel {
            // This defaults to 0, which is written as 0 rather than left out. No range is checked,
            // so negative values are accepted and serialized.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="statusReportingSettings")]
        public StatusReportingSettings StatusReportingSettings {
            // This stays null until assigned. A nested model that is never set still appears in
            // output as a null value under default settings.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="bluetoothContactSharingDisabled")]
        public bool BluetoothContactSharingDisabled {
            get;
            set;
        }

        /// <summary>
        ///A message displayed to the user if they attempt to do something that is disabled.
        /// </summary>
        [JsonProperty(PropertyName = "shortSupportMessage")]
        public UserFacingMessage ShortSupportMessage {
            // Either support message can be set without the other. Each is its own
            // UserFacingMessage object under its own key.
            get;
            set;
        }
        
        /// <summary>
        ///Detailed message displayed to the user to explain why an action is disabled.
        /// </summary>
        [JsonProperty(PropertyName = "longSupportMessage")]
        public UserFacingMessage LongSupportMessage {
            get;
            set;
        }

        [JsonProperty(PropertyName = "passwordRequirements")]
        [System.Obsolete()]
        public Miletia.AndroidDevicesManagement.gapi.models.password.PasswordRequirements PasswordRequirements {
            // This serializes under its own key, separately from PasswordPolicies. Nothing in this
            // class copies one into the other.
            get;
            set;
        }

        /// <summary>
        /// Whether Wi-Fi configs created by the admin are the only configs allowed. User generated configs are ignored, and any user config that conflicts with the admin config will be overridden.
        /// </summary>
        [JsonProperty(PropertyName = "wifiConfigsLockdownEnabled")]
        [System.Obsolete()]
        public bool WifiConfigsLockdownEnabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="bluetoothConfigDisabled")]
        public bool BluetoothConfigDisabled {
            // The ...ConfigDisabled flags from here down to WifiConfigDisabled are independent
            // bools. Each maps to its own key and none implies another.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="cellBroadcastsConfigDisabled")]
        public bool CellBroadcastsConfigDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="credentialsConfigDisabled")]
        public bool CredentialsConfigDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="mobileNetworksConfigDisabled")]
        public bool MobileNetworksConfigDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="tetheringConfigDisabled")]
        [System.Obsolete()]
        public bool TetheringConfigDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="vpnConfigDisabled")]
        public bool VpnConfigDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="wifiConfigDisabled")]
        [System.Obsolete()]
        public bool WifiConfigDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="createWindowsDisabled")]
        public bool CreateWindowsDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="networkResetDisabled")]
        public bool NetworkResetDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="outgoingBeamDisabled")]
        public bool OutgoingBeamDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="outgoingCallsDisabled")]
        public bool OutgoingCallsDisabled {
            // This is a plain bool like its neighbours, so true is the only state that differs
            // from an unset value.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="removeUserDisabled")]
        public bool RemoveUserDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="shareLocationDisabled")]
        public bool ShareLocationDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="smsDisabled")]
        public bool SmsDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="unmuteMicrophoneDisabled")]
        [System.Obsolete()]
        public bool UnmuteMicrophoneDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="usbFileTransferDisabled")]
        [System.Obsolete()]
        public bool UsbFileTransferDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="ensureVerifyAppsEnabled")]
        [System.Obsolete()]
        public bool EnsureVerifyAppsEnabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="permittedInputMethods")]
        public PackageNameList PermittedInputMethods {
            // This holds one PackageNameList object. PermittedAccessibilityServices uses the same
            // type but is a separate object under a separate key.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="stayOnPluggedModes")]
        public BatteryPluggedMode[] StayOnPluggedModes {
            // Null and an empty array are distinct here. Json.NET writes the first as null and the
            // second as [].
            get;
            set;
        }
        
        [JsonProperty(PropertyName="recommendedGlobalProxy")]
        public ProxyInfo RecommendedGlobalProxy {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="setUserIconDisabled")]
        public bool SetUserIconDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="setWallpaperDisabled")]
        public bool SetWallpaperDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="choosePrivateKeyRules")]
        public ChoosePrivateKeyRule[] ChoosePrivateKeyRules {
            // This is kept apart from the PrivateKeySelectionEnabled bool further down. This class
            // does not require one when the other is set.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="alwaysOnVpnPackage")]
        public AlwaysOnVpnPackage AlwaysOnVpnPackage {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="frpAdminEmails")]
        public string[] FrpAdminEmails {
            // Addresses are stored as plain strings. No format check, trimming or duplicate
            // removal happens here.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="deviceOwnerLockScreenInfo")]
        public UserFacingMessage DeviceOwnerLockScreenInfo {
            // This reuses the UserFacingMessage type of the two support messages, but it is a
            // separate object under its own key.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="dataRoamingDisabled")]
        public bool DataRoamingDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="locationMode")]
        public LocationMode LocationMode {
            // This is filled directly from the "locationMode" value. Its meaning is left to the
            // LocationMode type.
            get;
            set;
        }
        
        
        [JsonProperty(PropertyName="networkEscapeHatchEnabled")]
        public bool NetworkEscapeHatchEnabled {
            get;
            set;
        }
        
        
        [JsonProperty(PropertyName="bluetoothDisabled")]
        public bool BluetoothDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName = "complianceRules")]
        [System.Obsolete()]
        public ComplianceRule[] ComplianceRules {
            // This is an obsolete array that still serializes. It is separate from
            // PolicyEnforcementRules further down, and nothing here converts between them.
            get;
            set;
        }

        /// <summary>
        /// Whether all non-required apps (see policy.applications.installType) whose package names are not listed in policy.applications are blocked from being installed. When true, any non-required apps that are already installed are uninstalled. Required apps and apps whose package names are listed in policy.applications are unaffected by this field.
        /// </summary>
        [JsonProperty(PropertyName = "blockApplicationsEnabled")]
        [System.Obsolete()]
        public bool BlockApplicationsEnabled {
            // This flag and the Applications array are serialized side by side. This class does
            // not check the package names in one against the other.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="installUnknownSourcesAllowed")]
        [System.Obsolete()]
        public bool InstallUnknownSourcesAllowed {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="debuggingFeaturesAllowed")]
        [System.Obsolete()]
        public bool DebuggingFeaturesAllowed {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="funDisabled")]
        public bool FunDisabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="autoTimeRequired")]
        [System.Obsolete()]
        public bool AutoTimeRequired {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="permittedAccessibilityServices")]
        public PackageNameList PermittedAccessibilityServices {
            // This uses the same PackageNameList type as PermittedInputMethods, but the two values
            // are never shared or merged here.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="appAutoUpdatePolicy")]
        [System.Obsolete()]
        public AppAutoUpdatePolicy AppAutoUpdatePolicy {
            // This still maps to "appAutoUpdatePolicy" even though it is obsolete. Assigning it
            // raises only a compiler warning.
            get;
            set;
        }
        
        /// <summary>
        ///Whether the kiosk custom launcher is enabled.
        /// </summary>
        [JsonProperty(PropertyName = "kioskCustomLauncherEnabled")]
        public bool KioskCustomLauncherEnabled {
            // This bool is independent of the KioskCustomization object further down. Setting one
            // leaves the other unchanged.
            get;
            set;
        }

        [JsonProperty(PropertyName = "skipFirstUseHintsEnabled")]
        public bool SkipFirstUseHintsEnabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="privateKeySelectionEnabled")]
        public bool PrivateKeySelectionEnabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="encryptionPolicy")]
        public EncryptionPolicy EncryptionPolicy {
            // This is null until assigned. Nothing here supplies a default encryption setting.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="usbMassStorageEnabled")]
        [System.Obsolete()]
        public bool UsbMassStorageEnabled {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="permissionGrants")]
        public PermissionGrant[] PermissionGrants {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="playStoreMode")]
        public PlayStoreMode PlayStoreMode {
            get;
            set;
        }
        
        [JsonProperty(PropertyName = "setupActions")]
        public SetupAction[] SetupActions {
            // Entries keep the order in which they were assigned or read. Nothing here sorts them
            // or removes duplicates.
            get;
            set;
        }

        /// <summary>
        /// Takes an array of password requirements, unlike the obsolete single PasswordRequirements
        /// property above.
        /// </summary>
        [JsonProperty(PropertyName = "passwordPolicies")]
        public Miletia.AndroidDevicesManagement.gapi.models.password.PasswordRequirements[] PasswordPolicies {
            // Null and an empty array are different values here: Json.NET writes the first as null
            // and the second as [].
            get;
            set;
        }
        
        [JsonProperty(PropertyName="policyEnforcementRules")]
        public PolicyEnforcementRule[] PolicyEnforcementRules {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="kioskCustomization")]
        public KioskCustomization KioskCustomization {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="advancedSecurityOverrides")]
        public AdvancedSecurityOverrides AdvancedSecurityOverrides {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="personalUsagePolicies")]
        public PersonalUsagePolicies PersonalUsagePolicies {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="autoDateAndTimeZone")]
        public AutoDateAndTimeZone AutoDateAndTimeZone {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="oncCertificateProviders")]
        public OncCertificateProvider OncCertificateProviders {
            // The key is plural but the property holds one OncCertificateProvider object, not an
            // array.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="crossProfilePolicies")]
        public CrossProfilePolicies CrossProfilePolicies {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="preferentialNetworkService")]
        public PreferentialNetworkService PreferentialNetworkService {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="usageLog")]
        public UsageLog UsageLog {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="cameraAccess")]
        public CameraAccess CameraAccess {
            // This is the non-obsolete counterpart to the CameraDisabled bool near the top. Both
            // still serialize, each under its own key.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="microphoneAccess")]
        public MicrophoneAccess MicrophoneAccess {
            // This sits beside the obsolete UnmuteMicrophoneDisabled bool. Nothing in this class
            // keeps the two in step.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="deviceConnectivityManagement")]
        public DeviceConnectivityManagement DeviceConnectivityManagement {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="deviceRadioState")]
        public DeviceRadioState DeviceRadioState {
            get;
            set;
        }

        /// <summary>
        /// User display settings for the device, such as font size.
        /// </summary>
        [JsonProperty(PropertyName = "displaySettings")]
        public DisplaySettings DisplaySettings {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="wipeDataFlags")]
        public WipeDataFlag[] WipeDataFlags {
            // The array is passed through as given. Duplicate flags are not collapsed.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="defaultApplicationSettings")]
        public DefaultApplicationSetting[] DefaultApplicationSettings {
            // Each entry is its own DefaultApplicationSetting object. An unset array stays null
            // rather than empty.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="workAccountSetupConfig")]
        public WorkAccountSetupConfig WorkAccountSetupConfig {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="printingPolicy")]
        public PrintingPolicy PrintingPolicy {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="credentialProviderPolicyDefault")]
        public CredentialProviderPolicyDefault CredentialProviderPolicyDefault {
            // This is a nested model like the others. It is null until assigned, and then written
            // as null under default settings.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="assistContentPolicy")]
        public AssistContentPolicy AssistContentPolicy {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="enterpriseDisplayNameVisibility")]
        public EnterpriseDisplayNameVisibility EnterpriseDisplayNameVisibility {
            get;
            set;
        }

        [JsonProperty(PropertyName = "appFunctions")]
        public AppFunctions AppFunctions {
            // Like every nested model in this class, this stays null until it is assigned or read
            // from JSON.
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
