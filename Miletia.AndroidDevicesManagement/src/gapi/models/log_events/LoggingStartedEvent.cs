namespace Miletia.AndroidDevicesManagement.gapi.models.log_events {
	
	
	/// <summary>
	/// Admin logging was restarted by a system event or by the user.
	/// </summary>
	public class LoggingStartedEvent : UsageLogEvent {
		
		/// <summary>
		/// No payload; it pairs with LoggingStoppedEvent by type only.
		/// </summary>
		public LoggingStartedEvent() : 
				base(EventType.LoggingStarted) {
		}
	}
}
