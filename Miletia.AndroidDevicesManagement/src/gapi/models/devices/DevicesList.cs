namespace Miletia.AndroidDevicesManagement.gapi.models.devices {
	using System.Net.Http;
	
	
	/// <summary>
	/// The result of a device list request for an enterprise.
	/// </summary>
	public class DevicesList : ModelsList<Device> {
		
		/// <summary>
		/// The JSON key devices is bound through the protected override.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("devices")]
		protected override Device[] Models {get; set;}
		
		/// <summary>
		/// Returns the deserialized array itself, which is null when the key is absent.
		/// </summary>
		public Device[] Devices {
			get {
				return this.Models;
			}
		}
	}
}
