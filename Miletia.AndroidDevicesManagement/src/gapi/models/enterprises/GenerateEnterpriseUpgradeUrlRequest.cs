namespace Miletia.AndroidDevicesManagement.gapi.models.enterprises {
	
	
	/// <summary>
	/// **deprecated** **deprecated** Parameters to generate an enterprise upgrade URL.
	/// </summary>
	[System.Serializable]
	public class GenerateEnterpriseUpgradeUrlRequest {
		
		/// <summary>
		/// **deprecated** **deprecated** The email address of a Google account to be used as the initial enterprise administrator.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("adminEmail")]
		public string AdminEmail {get; set;}
		
		/// <summary>
		/// **deprecated** **deprecated** The list of domain names to which access will be restricted after the upgrade.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("allowedDomains")]
		public string[] AllowedDomains {get; set;}
	}
}
