namespace Miletia.AndroidDevicesManagement.gapi.models.enterprises {
	
	
	/// <summary>
	/// **deprecated** **deprecated** Response to a request to generate an enterprise upgrade URL.
	/// </summary>
	[System.Serializable]
	public class GenerateEnterpriseUpgradeUrlResponse {
		
		/// <summary>
		/// **deprecated** **deprecated** The requested URL for upgrading an EMM-managed enterprise to a Google-managed enterprise.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("url")]
		public string Url {get; set;}
	}
}
