/*
 * Serializable pair of update counts, one for recommended and one for optional updates.
 */
using System;
using Miletia.Common.Api;

namespace Miletia.Web.Api.Models.PatchManagement.WindowsUpdate
{
	[Serializable]
	public class UpdatesCounter : IApiModel
	{
		// Public properties

		public int RecommendedUpdates { get; set; }
		public int OptionalUpdates { get; set; }
	}
}
