namespace Miletia.AndroidDevicesManagement.gapi.models.enterprises {
	
	
	/// <summary>
	/// Defines a policy or app in an external location outside of Google hosted storage.
	/// </summary>
	[System.Serializable]
	public class ExternalData {
		
		/// <summary>
		/// The absolute URL to the policy or app.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("url")]
		public string Url {get; set;}
		
		/// <summary>
		/// The Base-64 SHA-256 hash of the content hosted at url.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("sha256Hash")]
		public string Sha256Hash {get; set;}
	}
}
