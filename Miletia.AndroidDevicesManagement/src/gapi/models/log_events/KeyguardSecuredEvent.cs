namespace Miletia.AndroidDevicesManagement.gapi.models.log_events {
	
	
	/// <summary>
	/// Event created when the device was left idle so the keyguard was displayed to the user entering the security challenge (e.g. password, PIN, or pattern).
	/// </summary>
	public class KeyguardSecuredEvent : UsageLogEvent {
		
		/// <summary>
		/// Only the base fields apply; there is no data object.
		/// </summary>
		public KeyguardSecuredEvent() : 
				base(EventType.KeyguardSecured) {
		}
	}
}
