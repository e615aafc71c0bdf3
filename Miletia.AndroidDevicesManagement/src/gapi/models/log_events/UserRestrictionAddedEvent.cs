namespace Miletia.AndroidDevicesManagement.gapi.models.log_events {
	using System;
	using System.Net.Http;
	
	
	/// <summary>
	/// Event created when when a user restriction was added to the device.
	/// </summary>
	[System.Serializable]
	public class UserRestrictionAddedEvent : UsageLogEvent<UserRestrictionEventData> {
		
		/// <summary>
		/// Shares its data class with UserRestrictionRemovedEvent; only the type and JSON key
		/// differ.
		/// </summary>
		public UserRestrictionAddedEvent() : 
				base(EventType.UserRestrictionAdded) {
		}
		
		/// <summary>
		/// The key must match the added-event name, or Data stays null after deserializing.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("userRestrictionAddedEvent")]
		public override UserRestrictionEventData Data {get; set;}
	}
}
