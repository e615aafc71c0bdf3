namespace Miletia.AndroidDevicesManagement.gapi.models.enterprises {
	
	
	/// <summary>
	/// Terms and conditions that must be accepted when provisioning a managed device or account for the enterprise.
	/// </summary>
	[System.Serializable]
	public class TermsAndConditions {
		
		[Newtonsoft.Json.JsonPropertyAttribute("header")]
		public UserFacingMessage Header {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("content")]
		public UserFacingMessage Content {get; set;}
	}
}
