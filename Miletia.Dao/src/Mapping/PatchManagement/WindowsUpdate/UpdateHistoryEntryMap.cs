using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;

namespace Miletia.Dao.Mapping.PatchManagement.WindowsUpdate
{
	/// <summary>
	/// One entry of an agent's Windows Update history; the history SQL reads these columns by
	/// name.
	/// </summary>
	internal sealed class UpdateHistoryEntryMap : ClassMap<UpdateHistoryEntryPoco>
	{
		public UpdateHistoryEntryMap()
		{
			Table("wp_pm_wu_agent_history_entry");
			Id(x => x.Id);
			References(x => x.Agent).Column("Agent_id").Not.Nullable();
			Map(x => x.Thumbprint).Length(64).Index("pm_wu_history_thumbprint_index");
			Map(x => x.UpdateIdentifier);
			Map(x => x.Title);
			Map(x => x.Description);
			Map(x => x.SupportUrl);
			Map(x => x.KBArticle).Length(64);
			Map(x => x.Date).AsUtcDateTime();
			Map(x => x.Operation);
			Map(x => x.ResultCode);
			Map(x => x.ErrorCode);
			Map(x => x.ErrorMessage);
			Map(x => x.ServerSelection);
			Map(x => x.ServiceId);
			Map(x => x.Category);
		}
	}
}
