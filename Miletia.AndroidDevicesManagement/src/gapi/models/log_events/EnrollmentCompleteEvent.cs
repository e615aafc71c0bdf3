namespace Miletia.AndroidDevicesManagement.gapi.models.log_events {
	
	
	/// <summary>
	/// Event created when the device becomes an enrolled, managed device successfully.
	/// </summary>
	public class EnrollmentCompleteEvent : UsageLogEvent {
		
		/// <summary>
		/// There is no payload; the type is fixed here.
		/// </summary>
		public EnrollmentCompleteEvent() : 
				base(EventType.EnrollmentComplete) {
		}
	}
}
