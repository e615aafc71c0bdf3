/*
 * Holds a system-update configuration: an update type, a start and end pair in minutes, and a list
 * of freeze periods.
 */
namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
	
	
	/// <summary>
	/// Configuration for managing system updates
	/// </summary>
	[System.Serializable]
	public class SystemUpdate {
		
		[Newtonsoft.Json.JsonPropertyAttribute("type")]
		public SystemUpdateType Type {get; set;}
		

		/// <summary>
		/// Both minute values are ints and read as 0 when missing.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("startMinutes")]
		public int StartMinutes {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("endMinutes")]
		public int EndMinutes {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("freezePeriods")]
		public FreezePeriod[] FreezePeriods {get; set;}
	}
}
