/*
 * Holds the hardware description exposed by Device.HardwareInfo, bound to JSON keys by attribute.
 * It has identity strings plus paired shutdown and throttling temperature lists for the battery,
 * CPU, GPU and skin.
 */
namespace Miletia.AndroidDevicesManagement.gapi.models.devices {
	
	
	/// <summary>
	/// Hardware information of a device.
	/// </summary>
	[System.Serializable]
	public class HardwareInfo {
		
		[Newtonsoft.Json.JsonPropertyAttribute("brand")]
		public string Brand {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("hardware")]
		public string Hardware {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("deviceBasebandVersion")]
		public string DeviceBasebandVersion {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("manufacturer")]
		public string Manufacturer {get; set;}
		

		/// <summary>
		/// Strings such as this one are null, not empty, when the key is absent.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("serialNumber")]
		public string SerialNumber {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("model")]
		public string Model {get; set;}
		

		/// <summary>
		/// Each component has a shutdown list and a throttling list. The arrays are independent, so
		/// nothing here checks their lengths or order against each other, and any of them may be
		/// null.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("batteryShutdownTemperatures")]
		public double[] BatteryShutdownTemperatures {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("batteryThrottlingTemperatures")]
		public double[] BatteryThrottlingTemperatures {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("cpuShutdownTemperatures")]
		public double[] CpuShutdownTemperatures {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("cpuThrottlingTemperatures")]
		public double[] CpuThrottlingTemperatures {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("gpuShutdownTemperatures")]
		public double[] GpuShutdownTemperatures {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("gpuThrottlingTemperatures")]
		public double[] GpuThrottlingTemperatures {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("skinShutdownTemperatures")]
		public double[] SkinShutdownTemperatures {get; set;}
		

		[Newtonsoft.Json.JsonPropertyAttribute("skinThrottlingTemperatures")]
		public double[] SkinThrottlingTemperatures {get; set;}
		

		/// <summary>
		/// Mapped as an opaque string; nothing here parses or validates it.
		/// </summary>
		[Newtonsoft.Json.JsonPropertyAttribute("enterpriseSpecificId")]
		public string EnterpriseSpecificId {get; set;}
	}
}
