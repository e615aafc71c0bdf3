namespace Miletia.AndroidDevicesManagement.gapi.models.log_events {
	using System;
	using System.Linq;
	using System.Net.Http;
	
	
	/// <summary>
	/// Event created when a user restriction was removed from the device.
	/// </summary>
	[System.Serializable]
	public class UserRestrictionRemovedEvent : UsageLogEvent<UserRestrictionEventData> {
		
		/// <summary>
		/// Same payload as the added event; the fixed type tells the two apart.
		/// </summary>
		public UserRestrictionRemovedEvent() : 
				base(EventType.UserRestrictionRemoved) {
		}
		
		/// <summary>
		/// Reading the removed-event key into the shared data class keeps the two events symmetric.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("userRestrictionRemovedEvent")]
		public override UserRestrictionEventData Data {get; set;}
	}
}
