using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;

namespace Miletia.Dao.Mapping.PatchManagement.WindowsUpdate
{
	/// <summary>
	/// State of one update on one agent.
	/// </summary>
	internal sealed class AgentUpdateMap : ClassMap<AgentUpdatePoco>
	{
		public AgentUpdateMap()
		{
			Table("wp_pm_wu_agent_update");
			Id(x => x.Id);
			References(x => x.Agent).Column("Agent_id").Not.Nullable();
			References(x => x.Update).Column("Update_id").Not.Nullable();
			Map(x => x.IsDownloaded);
			Map(x => x.IsInstalled);
			Map(x => x.IsPresent);
			Map(x => x.MaxDownloadSize);
			Map(x => x.Category);
			Map(x => x.Status);
			Map(x => x.AllowInstallation);
			Map(x => x.Taken);
			Map(x => x.ErrorCode);
			Map(x => x.ErrorMessage);
		}
	}
}
