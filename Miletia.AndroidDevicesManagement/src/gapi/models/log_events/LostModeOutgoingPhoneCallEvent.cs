namespace Miletia.AndroidDevicesManagement.gapi.models.log_events {
	using System.Net.Http;
	
	
	/// <summary>
	/// User attempted to make an outgoing phone call, possibly to emergency numbers, when the device is in lost mode.
	/// </summary>
	public class LostModeOutgoingPhoneCallEvent : UsageLogEvent {
		
		/// <summary>
		/// No payload; the event is identified by its type alone.
		/// </summary>
		public LostModeOutgoingPhoneCallEvent() : 
				base(EventType.LostModeOutgoingPhoneCall) {
		}
	}
}
