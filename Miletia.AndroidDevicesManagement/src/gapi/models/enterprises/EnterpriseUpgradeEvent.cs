namespace Miletia.AndroidDevicesManagement.gapi.models.enterprises {
	
	
	/// <summary>
	/// **deprecated** **deprecated** Used to notify the Partner of Sign-in with Google Admin account upgrade event.
	/// </summary>
	[System.Serializable]
	public class EnterpriseUpgradeEvent {
		
		/// <summary>
		/// The name of the upgraded enterprise.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("enterprise")]
		public string Enterprise {get; set;}
		
		/// <summary>
		/// **deprecated** **deprecated** The state of the upgrade process.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("upgradeState")]
		public EnterpriseUpgradeState UpgradeState {get; set;}
	}
}
