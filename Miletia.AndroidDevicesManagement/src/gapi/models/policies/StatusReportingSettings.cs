/*
 * Groups the policy switches that decide which status data devices report. Device's comments tie
 * fields such as ApplicationReports, Displays, NetworkInfo and MemoryInfo to the matching flags
 * here.
 */
namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
	
	
	/// <summary>
	/// Settings controlling the behavior of status reports.
	/// </summary>
	[System.Serializable]
	public class StatusReportingSettings {
		
		/// <summary>
		/// Every switch is a non-nullable bool, so an unset switch defaults to false. Under
		/// Newtonsoft's default value handling it is still written to JSON as false.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("applicationReportsEnabled")]
		public bool ApplicationReportsEnabled {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("deviceSettingsEnabled")]
		public bool DeviceSettingsEnabled {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("softwareInfoEnabled")]
		public bool SoftwareInfoEnabled {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("memoryInfoEnabled")]
		public bool MemoryInfoEnabled {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("networkInfoEnabled")]
		public bool NetworkInfoEnabled {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("displayInfoEnabled")]
		public bool DisplayInfoEnabled {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("powerManagementEventsEnabled")]
		public bool PowerManagementEventsEnabled {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("hardwareStatusEnabled")]
		public bool HardwareStatusEnabled {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("systemPropertiesEnabled")]
		public bool SystemPropertiesEnabled {get; set;}
		

		/// <summary>
		/// The only object-valued member; it stays null unless set and, under default serializer
		/// settings, is then written as null.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("applicationReportingSettings")]
		public ApplicationReportingSettings ApplicationReportingSettings {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("commonCriteriaModeEnabled")]
		public bool CommonCriteriaModeEnabled {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("defaultApplicationInfoReportingEnabled")]
		public bool DefaultApplicationInfoReportingEnabled {get; set;}
	}
}
