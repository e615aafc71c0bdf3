namespace Miletia.AndroidDevicesManagement.gapi.models.log_events {
	
	
	/// <summary>
	/// A log buffer was critically close to overflowing and logging was too lossy as a result.
	/// </summary>
	public class LogBufferSizeCriticalEvent : UsageLogEvent {
		
		/// <summary>
		/// Carries no data payload, so it derives from the non-generic base.
		/// </summary>
		public LogBufferSizeCriticalEvent() : 
				base(EventType.LogBufferSizeCritical) {
		}
	}
}
