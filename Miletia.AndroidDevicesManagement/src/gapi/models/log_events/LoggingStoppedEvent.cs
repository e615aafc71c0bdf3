namespace Miletia.AndroidDevicesManagement.gapi.models.log_events {
	
	
	/// <summary>
	/// Admin logging was stopped by a system event or by the user. Limited information is available.
	/// </summary>
	public class LoggingStoppedEvent : UsageLogEvent {
		
		/// <summary>
		/// This event has no payload beyond the base Id and Time.
		/// </summary>
		public LoggingStoppedEvent() : 
				base(EventType.LoggingStopped) {
		}
	}
}
