namespace Miletia.AndroidDevicesManagement.gapi.models.log_events {
	
	
	/// <summary>
	/// Event created when the user entered a correct password, PIN, or pattern, and the keyguard was dismissed, unlocking the device.
	/// </summary>
	public class KeyguardDismissedEvent : UsageLogEvent {
		
		/// <summary>
		/// No data object; only the base Id, Time and Type.
		/// </summary>
		public KeyguardDismissedEvent() : 
				base(EventType.KeyguardDismissed) {
		}
	}
}
