/*
 * Holds one installed app's report as read by Newtonsoft.Json, with each property bound to the
 * JSON key in its attribute. Nested arrays carry the app's lifecycle events and its keyed states.
 */
namespace Miletia.AndroidDevicesManagement.gapi.models.devices {
	using Newtonsoft.Json;
	using System;
	using System.Net.Http;
	
	
	/// <summary>
	/// Application report containing information about an app installed on a device.
	/// </summary>
	[System.Serializable]
	public class ApplicationReport {
		
		[Newtonsoft.Json.JsonPropertyAttribute("packageName")]
		public string PackageName {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("versionName")]
		public string VersionName {get; set;}
		
		/// <summary>
		/// This is an int, so a missing versionCode reads as 0 rather than null.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("versionCode")]
		public int VersionCode {get; set;}
		
		/// <summary>
		/// Arrays stay null when the key is absent, so callers should check for null before
		/// iterating.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("events")]
		public ApplicationEvent[] Events {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("displayName")]
		public string DisplayName {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("packageSha256Hash")]
		public string PackageSha256Hash {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("signingKeyCertFingerprints")]
		public string[] SigningKeyCertFingerprints {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("installerPackageName")]
		public string InstallerPackageName {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("applicationSource")]
		public ApplicationSource ApplicationSource {get; set;}
		
		/// <summary>
		/// This is an enum property, so an absent state yields the enum's zero value.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("state")]
		public ApplicationState State {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("keyedAppStates")]
		public KeyedAppState[] KeyedAppStates {get; set;}
	}
}
