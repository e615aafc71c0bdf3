/*
 * Describes one entry of Device.Displays, mapped field by field from JSON.
 */
namespace Miletia.AndroidDevicesManagement.gapi.models.devices {
	
	
	/// <summary>
	/// Device display information.
	/// </summary>
	[System.Serializable]
	public class Display {
		
		[Newtonsoft.Json.JsonPropertyAttribute("name")]
		public string Name {get; set;}
		

		/// <summary>
		/// DisplayId, RefreshRate, Width, Height and Density are ints, so an absent key leaves 0,
		/// which readers cannot tell from a reported zero.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("displayId")]
		public int DisplayId {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("refreshRate")]
		public int RefreshRate {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("state")]
		public DisplayState State {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("width")]
		public int Width {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("height")]
		public int Height {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("density")]
		public int Density {get; set;}
	}
}
