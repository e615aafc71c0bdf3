namespace Miletia.AndroidDevicesManagement.gapi.models.log_events {
	
	
	/// <summary>
	/// Event created when the device failed to perform a factory reset or policy wipe.
	/// </summary>
	public class WipeFailureEvent : UsageLogEvent {
		
		/// <summary>
		/// A payload-less event; only the base fields are filled.
		/// </summary>
		public WipeFailureEvent() : 
				base(EventType.WipeFailure) {
		}
	}
}
