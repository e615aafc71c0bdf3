namespace Miletia.AndroidDevicesManagement.gapi.models.devices {
	using System;
	using System.Net.Http;
	
	
	/// <summary>
	/// Information about Common Criteria Mode—a security standard defined in the Common Criteria for Information Technology Security Evaluation (https://www.commoncriteriaportal.org/) (CC) certification.
	/// </summary>
	[System.Serializable]
	public class CommonCriteriaModeInfo {
		
		/// <summary>
		/// The only field; absent values take the enum default.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("commonCriteriaModeStatus")]
		public CommonCriteriaModeStatus CommonCriteriaModeStatus {get; set;}
	}
}
