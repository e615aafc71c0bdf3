namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
	
	
	/// <summary>
	/// Actions performed on a device when it has gone into non-compliance with a policy for the time period specified.
	/// </summary>
	[System.Serializable]
	public class WipeAction {
		
		/// <summary>
		/// Zero is a valid int value here and is sent as 0, not omitted.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("wipeAfterDays")]
		public int WipeAfterDays {get; set;}
		

		/// <summary>
		/// The C# name differs from the JSON key preserveFrp; renaming the property keeps the wire
		/// format.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("preserveFrp")]
		public bool PreserveFactoryResetProtection {get; set;}
	}
}
