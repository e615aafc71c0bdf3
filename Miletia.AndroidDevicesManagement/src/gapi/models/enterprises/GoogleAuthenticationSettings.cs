namespace Miletia.AndroidDevicesManagement.gapi.models.enterprises {
	
	
	/// <summary>
	/// Google authentication settings for the enterprise.
	/// </summary>
	[System.Serializable]
	public class GoogleAuthenticationSettings {
		
		/// <summary>
		/// Only this one setting is modelled; an absent value takes the enum default.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("googleAuthenticationRequired")]
		public GoogleAuthenticationRequired GoogleAuthenticationRequired {get; set;}
	}
}
