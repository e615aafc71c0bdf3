/*
 * Bundles an enterprise's contact details, used as Enterprise.ContactInfo and mapped to JSON by
 * attribute.
 */
namespace Miletia.AndroidDevicesManagement.gapi.models.enterprises {
	
	
	/// <summary>
	/// Contact details for managed enterprise.
	/// </summary>
	[System.Serializable]
	public class ContactInfo {
		
		/// <summary>
		/// The C# name Email differs from the JSON key contactEmail, so searches for the wire name
		/// must go through the attribute.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("contactEmail")]
		public string Email {get; set;}
		

		/// <summary>
		/// Every field is a plain string with no format checks here, and absent keys leave null.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("dataProtectionOfficerName")]
		public string DataProtectionOfficerName {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("dataProtectionOfficerEmail")]
		public string DataProtectionOfficerEmail {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("dataProtectionOfficerPhone")]
		public string DataProtectionOfficerPhone {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("euRepresentativeName")]
		public string EuRepresentativeName {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("euRepresentativeEmail")]
		public string EuRepresentativeEmail {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("euRepresentativePhone")]
		public string EuRepresentativePhone {get; set;}
	}
}
