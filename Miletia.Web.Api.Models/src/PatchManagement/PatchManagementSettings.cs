/*
 * Serializable patch-management options whose constructor sets the defaults: a 60-minute update
 * check timeout, no download timeout (null), superseded updates excluded and the update check not
 * skipped.
 */
using System;
using Miletia.Common.Api;

namespace Miletia.Web.Api.Models.PatchManagement
{
	[Serializable]
	public class PatchManagementSettings : IApiModel
	{
		// Constructors

		public PatchManagementSettings()
		{
			CheckUpdatesTimeout = TimeSpan.FromMinutes(60);
			DownloadUpdatesTimeout = null;
			IncludeSupersededUpdates = false;
			SkipCheckUpdates = false;
		}

		// Public properties

		public TimeSpan CheckUpdatesTimeout { get; set; }
		public TimeSpan? DownloadUpdatesTimeout { get; set; }
		public bool IncludeSupersededUpdates { get; set; }
		public bool SkipCheckUpdates { get; set; }
	}
}
