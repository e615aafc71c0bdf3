/*
 * Concrete history delta whose deleted items are Guids; its private constructor lets CreatePart
 * build a part from split-off added entries under the same update id.
 */
using System;

namespace Miletia.Web.Api.Models.PatchManagement.WindowsUpdate
{
	[Serializable]
	public class HistoryDelta : CommonHistoryDelta<Guid, HistoryDelta>
	{
		public HistoryDelta(Guid? updateId)
			: base(updateId)
		{
		}

		private HistoryDelta(UpdateHistoryEntry[] entries, Guid? updateId)
			: base(entries, updateId)
		{
		}

		protected override HistoryDelta CreatePart(UpdateHistoryEntry[] entries, Guid? updateId)
		{
			return new HistoryDelta(entries, updateId);
		}
	}
}
