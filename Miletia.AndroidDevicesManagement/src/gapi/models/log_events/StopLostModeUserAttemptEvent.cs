namespace Miletia.AndroidDevicesManagement.gapi.models.log_events {
	using System;
	using System.Net.Http;
	
	
	/// <summary>
	/// Event created when the user attempts to exit lost mode, which may fail or succeed.
	/// </summary>
	[System.Serializable]
	public class StopLostModeUserAttemptEvent : UsageLogEvent<StopLostModeUserAttemptEventData> {
		
		/// <summary>
		/// The type is fixed so deserialized instances always report StopLostModeUserAttempt.
		/// </summary>
		public StopLostModeUserAttemptEvent() : 
				base(EventType.StopLostModeUserAttempt) {
		}
		
		/// <summary>
		/// Overridden here only to bind the event-specific JSON key to the shared Data slot.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("stopLostModeUserAttemptEvent")]
		public override StopLostModeUserAttemptEventData Data {get; set;}
	}
	
	/// <summary>
	/// A wrapper for source-specific UsageLogEvent data.
	/// </summary>
	[System.Serializable]
	public class StopLostModeUserAttemptEventData : UsageLogEventData {
		
		/// <summary>
		/// The status of the StopLostModeUserAttempt event.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("status")]
		public Status Status {get; set;}
	}
}
