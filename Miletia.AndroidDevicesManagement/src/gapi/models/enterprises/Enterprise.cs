/*
 * Models an enterprise's configuration for JSON round trips with Newtonsoft.Json. It covers
 * branding (name, color and logo), notification setup, terms, sign-in details, contact info and
 * several type enums. Nested model classes such as ContactInfo, ExternalData, TermsAndConditions
 * and SigninDetail fill the object-valued properties.
 */
namespace Miletia.AndroidDevicesManagement.gapi.models.enterprises {
	using Newtonsoft.Json;
	using System;
	using System.Net.Http;
	
	
	/// <summary>
	/// The configuration applied to an enterprise.
	/// </summary>
	[System.Serializable]
	public class Enterprise {
		
		[Newtonsoft.Json.JsonPropertyAttribute("name")]
		public string Name {get; set;}
		
		/// <summary>
		/// Null when the key is absent, so a missing key and an empty JSON array deserialize
		/// differently.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("enabledNotificationTypes")]
		public NotificationType[] EnabledNotificationTypes {get; set;}
		
		/// <summary>
		/// The property Topic maps to the JSON key pubsubTopic, and DisplayName below maps to
		/// enterpriseDisplayName.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("pubsubTopic")]
		public string Topic {get; set;}
		
		/// <summary>
		/// Stored as an int, so a missing primaryColor reads as 0. Under default serializer
		/// settings it is then written back as 0.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("primaryColor")]
		public int PrimaryColor {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("enterpriseDisplayName")]
		public string DisplayName {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("logo")]
		public ExternalData Logo {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("termsAndConditions")]
		public TermsAndConditions[] TermsAndConditions {get; set;}
		
		/// <summary>
		/// **deprecated** **deprecated** Whether app auto-approval is enabled for the enterprise.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("appAutoApprovalEnabled")]
		[Obsolete]
		public bool AppAutoApprovalEnabled {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("signinDetails")]
		public SigninDetail[] SigninDetails {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("contactInfo")]
		public ContactInfo ContactInfo {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("enterpriseType")]
		public EnterpriseType EnterpriseType {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("googleAuthenticationSettings")]
		public GoogleAuthenticationSettings GoogleAuthenticationSettings {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("managedGooglePlayAccountsEnterpriseType")]
		public ManagedGooglePlayAccountsEnterpriseType ManagedGooglePlayAccountsEnterpriseType {get; set;}
		
		[Newtonsoft.Json.JsonPropertyAttribute("managedGoogleDomainType")]
		public ManagedGoogleDomainType ManagedGoogleDomainType {get; set;}
	}
}
