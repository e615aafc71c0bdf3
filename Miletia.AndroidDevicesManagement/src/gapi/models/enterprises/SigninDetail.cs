namespace Miletia.AndroidDevicesManagement.gapi.models.enterprises {
	
	
	/// <summary>
	/// Key-value pairs for the sign-in url and qr code that will be shown to enterprise admins. A signinEnrollmentToken must be specified.
	/// </summary>
	[System.Serializable]
	public class SigninDetail {
		
		/// <summary>
		/// All four fields are optional on the wire; unset strings deserialize as null.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("signinUrl")]
		public string SigninUrl {get; set;}
		

		/// <summary>
		/// The class summary requires this token to be set when a detail is sent.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("signinEnrollmentToken")]
		public string SigninEnrollmentToken {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("qrCode")]
		public string QrCode {get; set;}
		

		/// <summary>
		/// An enum field; an absent value deserializes to the enum's default member.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("allowPersonalUsage")]
		public AllowPersonalUsage AllowPersonalUsage {get; set;}
	}
}
