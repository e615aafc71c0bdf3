/*
 * History delta variant whose deleted items are strings instead of Guids; CreatePart builds a new
 * instance holding the split-off added entries under the same update id.
 */
using System;

namespace Miletia.Web.Api.Models.PatchManagement.WindowsUpdate
{
	[Serializable]
	public class HistoryDeltaExtended : CommonHistoryDelta<string, HistoryDeltaExtended>
	{
		public HistoryDeltaExtended(Guid? updateId)
			: base(updateId)
		{
		}

		private HistoryDeltaExtended(UpdateHistoryEntry[] entries, Guid? updateId)
			: base(entries, updateId)
		{
		}

		protected override HistoryDeltaExtended CreatePart(UpdateHistoryEntry[] entries, Guid? updateId)
		{
			return new HistoryDeltaExtended(entries, updateId);
		}
	}
}
