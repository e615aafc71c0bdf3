/*
 * Maps an agent's update status to wp_agent_update_status. The row holds failure counters, the
 * version being deployed, a processing flag and the version expected at the agent's hello. It
 * references the agent lazily, and the last update time is mapped through SchemaUtils.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Mapping.Config
{
	/// <summary>
	///     Map AgentUpdateStatus
	/// </summary>
	internal sealed class AgentUpdateStatusMap : ClassMap<AgentUpdateStatusPoco>
	{
		#region Private Const

		private const string suffixe = "agent_update_status";

		#endregion Private Const

		#region Public Constructor

		/// <summary>
		/// Ctor
		/// </summary>
		public AgentUpdateStatusMap()
		{
			this.Table("wp_agent_update_status");

			this.Id(x => x.Id);

			// No cascade is declared, so the agent must already be persisted before the status is
			// saved. LazyLoad returns a proxy that reads the agent only when it is first used.
			this.References(o => o.Agent).Column("Agent_Id").LazyLoad();
			this.Map(x => x.FailureCount);
			this.Map(x => x.FailureBlock);

			this.Map(x => x.AgentUpdateVersion);

			this.Map(x => x.Processing);
			this.Map(x => x.ExpectedVersionAtHello);
			// The last update time goes through SchemaUtils.CustomDateTime instead of a plain Map.
			SchemaUtils.CustomDateTime(this.Map(x => x.LastUpdateTime));
		}

		#endregion Public Constructor
	}
}
