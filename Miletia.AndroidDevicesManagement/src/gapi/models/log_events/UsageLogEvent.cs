namespace Miletia.AndroidDevicesManagement.gapi.models.log_events {
	
	
	/// <summary>
	/// Event captured on the device for logging.
	/// </summary>
	[System.Serializable]
	public abstract class UsageLogEvent {
		
		/// <summary>
		/// Subclasses pass their own constant, so the type always matches the concrete class.
		/// </summary>
		protected UsageLogEvent(EventType eventType) {
			this._type = eventType;
		}
		
		[Newtonsoft.Json.JsonPropertyAttribute("eventId")]
		public long Id {get; set;}
		
		/// <summary>
		/// The default DateTime is left out when writing, so an unset time is omitted rather than
		/// sent as year 0001.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("eventTime", DefaultValueHandling=Newtonsoft.Json.DefaultValueHandling.Ignore)]
		[Newtonsoft.Json.JsonConverter(typeof(Google.Apis.Json.RFC3339DateTimeConverter))]
		public System.DateTime Time {get; set;}
		
		/// <summary>
		/// The private field carries the JSON key, so the type round-trips without a public setter.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("eventType")]
		private EventType _type;
		
		/// <summary>
		/// The property is ignored to avoid writing eventType twice.
		/// </summary>
		[Newtonsoft.Json.JsonIgnoreAttribute()]
		public EventType Type {
			get {
				return _type;
			}
		}
	}
	
	/// <summary>
	/// Event captured on the device for logging.
	/// </summary>
	[System.Serializable]
	public abstract class UsageLogEvent<T> : UsageLogEvent where T : UsageLogEventData {
		
		protected UsageLogEvent(EventType eventType) : 
				base(eventType) {
		}
		
		/// <summary>
		/// Abstract so each subclass can attach its own JSON key to the payload.
		/// </summary>
		public abstract T Data {get; set;}
	}
	
	/// <summary>
	/// A wrapper for source-specific UsageLogEvent data.
	/// </summary>
	[System.Serializable]
	public class UsageLogEventData {
	}
}
