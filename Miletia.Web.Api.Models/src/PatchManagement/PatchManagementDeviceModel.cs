/*
 * Extends the device model with a patch-management readiness flag and the last Windows Update
 * search date, which is left out of JSON when null.
 */
using System;
using Newtonsoft.Json;
using Miletia.Web.Api.Models.Devices;

namespace Miletia.Web.Api.Models.PatchManagement
{
	[Serializable]
	public class PatchManagementDeviceModel : DeviceModel
	{
		// Public properties

		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public DateTime? LastWindowsUpdateSearchDate { get; set; }
		public bool PatchManagementReady { get; set; }
	}
}
