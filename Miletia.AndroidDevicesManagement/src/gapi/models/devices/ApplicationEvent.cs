namespace Miletia.AndroidDevicesManagement.gapi.models.devices {
	using System;
	using System.Net.Http;
	
	
	/// <summary>
	/// An event related to the lifecycle of an application.
	/// </summary>
	[System.Serializable]
	public class ApplicationEvent {
		
		/// <summary>
		/// CreateTime below is parsed through the Google RFC 3339 converter.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("eventType")]
		public ApplicationEventType EventType {get; set;}
		
		/// <summary>
		/// A missing value leaves DateTime.MinValue, since no default handling is set.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("createTime")]
		[Newtonsoft.Json.JsonConverter(typeof(Google.Apis.Json.RFC3339DateTimeConverter))]
		public System.DateTime CreateTime {get; set;}
	}
}
