namespace Miletia.AndroidDevicesManagement.gapi.models.log_events {
	
	
	/// <summary>
	/// Event created when the device was shut down using the power button or 'shutdown' command.
	/// </summary>
	public class OsShutdownEvent : UsageLogEvent {
		
		/// <summary>
		/// A shutdown is recorded by type and time only.
		/// </summary>
		public OsShutdownEvent() : 
				base(EventType.OsShutdown) {
		}
	}
}
