namespace Miletia.AndroidDevicesManagement.gapi.models.log_events {
	using System;
	using System.Net.Http;
	
	
	/// <summary>
	/// Event created when the device enters lost mode and when the device location is being reported regularly.
	/// </summary>
	[System.Serializable]
	public class LostModeLocationEvent : UsageLogEvent<LostModeLocationEventData> {
		
		/// <summary>
		/// The event type is fixed at construction and cannot be changed afterwards.
		/// </summary>
		public LostModeLocationEvent() : 
				base(EventType.LostModeLocation) {
		}
		
		/// <summary>
		/// The JSON key is specific to this event type, which is why each subclass overrides Data
		/// with its own attribute.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("lostModeLocationEvent")]
		public override LostModeLocationEventData Data {get; set;}
	}
	
	/// <summary>
	/// A wrapper for source-specific UsageLogEvent data.
	/// </summary>
	[System.Serializable]
	public class LostModeLocationEventData : UsageLogEventData {
		
		/// <summary>
		/// Device location.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("location")]
		public Location Location {get; set;}
		
		/// <summary>
		/// Device battery level in the range 0-100
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("batteryLevel")]
		public int BatteryLevel {get; set;}
	}
	
	/// <summary>
	/// Geographic coordinates of a location.
	/// </summary>
	[System.Serializable]
	public class Location {
		
		[Newtonsoft.Json.JsonPropertyAttribute("latitude")]
		public double Latitude {get; set;}
		
		/// <summary>
		/// Doubles with no range check; values outside the valid latitude and longitude ranges are
		/// kept as given.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("longitude")]
		public double Longitude {get; set;}
	}
}
