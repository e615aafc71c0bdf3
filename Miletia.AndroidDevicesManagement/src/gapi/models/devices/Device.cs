namespace Miletia.AndroidDevicesManagement.gapi.models.devices {
	using Newtonsoft.Json;
	using System;
	using System.Net.Http;
	
	
	/// <summary>
	/// A device owned by an enterprise. Unless otherwise noted, all fields are read-only and can't be modified by enterprises.devices.patch.
	/// </summary>
	[System.Serializable]
	public class Device {
		
		/// <summary>
		/// Resource name of the device, read-only per the class summary.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("name")]
		public string Name {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("userName")]
		public string UserName {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("managementMode")]
		public ManagementMode ManagementMode {get; set;}
		
		/// <summary>
		/// State is the requested state and AppliedState is what the device reports; the two may
		/// differ.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("state")]
		public DeviceState State {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("appliedState")]
		public DeviceState AppliedState {get; set;}
		
		/// <summary>
		/// Read together with NonComplianceDetails, which lists the reasons when this is false.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("policyCompliant")]
		public bool PolicyCompliant {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("nonComplianceDetails")]
		public NonComplianceDetail[] NonComplianceDetails {get; set;}
		
		/// <summary>
		/// Parsed as RFC 3339; without default handling, an absent time stays DateTime.MinValue.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("enrollmentTime")]
		[Newtonsoft.Json.JsonConverter(typeof(Google.Apis.Json.RFC3339DateTimeConverter))]
		public System.DateTime EnrollmentTime {get; set;}
		
		/// <summary>
		/// Prefer this over the obsolete LastPolicyComplianceReportTime.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("lastStatusReportTime")]
		[Newtonsoft.Json.JsonConverter(typeof(Google.Apis.Json.RFC3339DateTimeConverter))]
		public System.DateTime LastStatusReportTime {get; set;}
		
		/// <summary>
		/// **deprecated** Deprecated. Use lastStatusReportTime field instead.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("lastPolicyComplianceReportTime")]
		[Newtonsoft.Json.JsonConverter(typeof(Google.Apis.Json.RFC3339DateTimeConverter))]
		[Obsolete]
		public System.DateTime LastPolicyComplianceReportTime {get; set;}
		
		/// <summary>
		/// This uses the same converter and missing-value behaviour as the other timestamps.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("lastPolicySyncTime")]
		[Newtonsoft.Json.JsonConverter(typeof(Google.Apis.Json.RFC3339DateTimeConverter))]
		public System.DateTime LastPolicySyncTime {get; set;}
		
		/// <summary>
		/// PolicyName is the assigned policy and AppliedPolicyName the one in effect; compare them
		/// to detect pending changes.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("policyName")]
		public string PolicyName {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("appliedPolicyName")]
		public string AppliedPolicyName {get; set;}
		
		/// <summary>
		/// A long, to match the API's int64 version number.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("appliedPolicyVersion")]
		public long AppliedPolicyVersion {get; set;}
		
		/// <summary>
		/// The Android API level as reported by the device.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("apiLevel")]
		public int ApiLevel {get; set;}
		
		/// <summary>
		/// Data of the enrollment token used to enroll this device. Read-only.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("enrollmentTokenData")]
		public string EnrollmentTokenData {get; set;}
		
		/// <summary>
		/// The resource name of the enrollment token used to enroll this device. Only available if a device was enrolled with an enrollment token. Read-only.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("enrollmentTokenName")]
		public string EnrollmentTokenName {get; set;}
		
		/// <summary>
		/// If the device state is DISABLED, an optional message that is displayed on the device indicating the reason the device is disabled.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("disabledReason")]
		public UserFacingMessage DisabledReason {get; set;}
		
		/// <summary>
		/// Detailed information about the device software.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("softwareInfo")]
		public SoftwareInfo SoftwareInfo {get; set;}
		
		/// <summary>
		/// Detailed information about the device hardware.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("hardwareInfo")]
		public HardwareInfo HardwareInfo {get; set;}
		
		/// <summary>
		/// Reports for displays on the device. Only available if displayInfoEnabled is set in the status reporting settings.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("displays")]
		public Display[] Displays {get; set;}
		
		/// <summary>
		/// Reports for apps installed on the device. Only available if applicationReportsEnabled is set in the status reporting settings.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("applicationReports")]
		public ApplicationReport[] ApplicationReports {get; set;}
		
		/// <summary>
		/// If the same physical device has been enrolled multiple times, this field contains its previous device names.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("previousDeviceNames")]
		public string[] PreviousDeviceNames {get; set;}
		
		/// <summary>
		/// Device network info. Only available if networkInfoEnabled is set in the status reporting settings.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("networkInfo")]
		public NetworkInfo NetworkInfo {get; set;}
		
		/// <summary>
		/// Device memory information. Only available if memoryInfoEnabled is set in the status reporting settings.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("memoryInfo")]
		public MemoryInfo MemoryInfo {get; set;}
		
		/// <summary>
		/// Memory event reports for the device. Only available if memoryInfoEnabled is set in the status reporting settings.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("memoryEvents")]
		public MemoryEvent[] MemoryEvents {get; set;}
		
		/// <summary>
		/// Power management events on the Device.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("powerManagementEvents")]
		public PowerManagementEvent[] PowerManagementEvents {get; set;}
		
		/// <summary>
		/// Hardware status samples in chronological order. Only available if hardwareStatusEnabled is set in the status reporting settings.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("hardwareStatusSamples")]
		public HardwareStatus[] HardwareStatusSamples {get; set;}
		
		/// <summary>
		/// Device settings information. Only available if deviceSettingsEnabled is set in the status reporting settings.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("deviceSettings")]
		public DeviceSettings DeviceSettings {get; set;}
		
		/// <summary>
		/// The user associated with the device.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("user")]
		public User User {get; set;}
		
		/// <summary>
		/// Device's system properties.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("systemProperties")]
		[Newtonsoft.Json.JsonConverter(typeof(MapConverter<string>))]
		public Map<string> SystemProperties {get; set;}
		
		/// <summary>
		/// Device security posture reported based on usage of Android Device Policy and/or Android platform security features such as Verified Boot.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("securityPosture")]
		public SecurityPosture SecurityPosture {get; set;}
		
		/// <summary>
		/// Ownership of the managed device.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("ownership")]
		public Ownership Ownership {get; set;}
		
		/// <summary>
		/// Status of Common Criteria Mode—a security standard defined in the Common Criteria for Information Technology Security Evaluation (https://www.commoncriteriaportal.org/) (CC) certification. This information is only available if statusReportingSettings.commonCriteriaModeEnabled is true in the device's policy.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("commonCriteriaModeInfo")]
		public CommonCriteriaModeInfo CommonCriteriaModeInfo {get; set;}
		
		/// <summary>
		/// Password requirements in effect on the managed device.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("appliedPasswordPolicies")]
		public Miletia.AndroidDevicesManagement.gapi.models.password.PasswordRequirements[] AppliedPasswordPolicies {get; set;}
	}
}
