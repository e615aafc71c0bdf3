/*
 * Windows Update status for a device: service start mode, access flag, the result of the last
 * search and the automatic updates state. The constructor assigns null to the four last-search
 * fields, which their nullable types already default to. LastAutomaticUpdatesSearchDate is not
 * nullable and starts at DateTime.MinValue.
 */
using System;
using Miletia.Common.Api;
using Miletia.Common.NativeModels;

namespace Miletia.Web.Api.Models.PatchManagement.WindowsUpdate
{
	public class WindowsUpdateInfo : IApiModel
	{
		// Constructors

		public WindowsUpdateInfo()
		{
			LastSearchDate = null;
			LastSearchSucceeded = null;
			LastSearchErrorMessageNumber = null;
			LastSearchErrorMessageParams = null;
		}

		// Public properties

		public ServiceStartMode? WindowsUpdateServiceStartMode { get; set; }
		public bool AccessDisabled { get; set; }
		public DateTime? LastSearchDate { get; set; }
		public bool? LastSearchSucceeded { get; set; }
		public int? LastSearchErrorMessageNumber { get; set; }
		public string LastSearchErrorMessageParams { get; set; }
		public DateTime LastAutomaticUpdatesSearchDate { get; set; }
		public string AutomaticUpdatesLastErrorCode { get; set; }
		public string AutomaticUpdatesLastErrorMessage { get; set; }
		public bool AutomaticUpdatesServiceEnabled { get; set; }
	}
}
