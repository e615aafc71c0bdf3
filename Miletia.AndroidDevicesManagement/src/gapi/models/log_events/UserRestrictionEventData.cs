namespace Miletia.AndroidDevicesManagement.gapi.models.log_events {
	
	
	/// <summary>
	/// Event structure containing data for user restriction added and removed events.
	/// </summary>
	public class UserRestrictionEventData : UsageLogEventData {
		
		/// <summary>
		/// Package name of the admin that added or removed the user restriction.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("adminPackageName")]
		public string AdminPackageName {get; set;}
		
		/// <summary>
		/// Which user restriction was added or removed.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("userRestriction")]
		public string UserRestriction {get; set;}
	}
}
