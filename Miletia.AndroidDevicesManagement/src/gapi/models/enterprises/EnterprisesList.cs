namespace Miletia.AndroidDevicesManagement.gapi.models.enterprises {
	using System;
	using System.Net.Http;
	
	
	/// <summary>
	/// The result of a list Enterprises operation.
	/// </summary>
	[System.Serializable]
	public class EnterprisesList : ModelsList<Enterprise> {
		
		/// <summary>
		/// Protected and overridden so each list type can map its own JSON array key.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("enterprises")]
		protected override Enterprise[] Models {get; set;}
		
		/// <summary>
		/// A read-only public view; it returns the same array instance, not a copy.
		/// </summary>
		public Enterprise[] Enterprises {
			get {
				return this.Models;
			}
		}
	}
}
