/*
 * Carries the device's settings flags as read from JSON, exposed through Device.DeviceSettings.
 */
namespace Miletia.AndroidDevicesManagement.gapi.models.devices {
	
	
	/// <summary>
	/// Generic loosely-typed device information collected by the DPC that is complementary to information in the device API.
	/// </summary>
	[System.Serializable]
	public class DeviceSettings {
		
		/// <summary>
		/// Every flag here is a plain bool, so a key missing from the JSON reads as false and
		/// cannot be told apart from an explicit false.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("isDeviceSecure")]
		public bool IsDeviceSecure {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("unknownSourcesEnabled")]
		public bool UnknownSourcesEnabled {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("developmentSettingsEnabled")]
		public bool DevelopmentSettingsEnabled {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("adbEnabled")]
		public bool AdbEnabled {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("isEncrypted")]
		public bool IsEncrypted {get; set;}
		

		/// <summary>
		/// This enum is mapped separately from IsEncrypted, and nothing here keeps the two
		/// consistent.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("encryptionStatus")]
		public EncryptionStatus EncryptionStatus {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("verifyAppsEnabled")]
		public bool VerifyAppsEnabled {get; set;}
	}
}
