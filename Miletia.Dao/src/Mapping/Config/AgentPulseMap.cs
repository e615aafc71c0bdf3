/*
 * Maps each agent-to-pulse pairing to a row in wp_agent_pulse that holds one foreign key to an
 * agent and one to its pulse information. Both references are unique, cascade all operations and
 * load eagerly, so the pair is handled as a single unit.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Mapping.Config
{
    /// <summary>
    /// Map pour l'entité AgentPulsePoco
    /// </summary>
    internal sealed class AgentPulseMap : ClassMap<AgentPulsePoco>
	{
		#region Fields

        /// <summary>
        /// Suffixe
        /// </summary>
		private const string suffixe = "agent_pulse";
		#endregion

		#region Constructor
        /// <summary>
        /// Constructeur
        /// </summary>
        public AgentPulseMap()
        {
            this.Table("wp_agent_pulse");

            this.Id(x => x.Id);

            // Unique() puts a unique constraint on Agent_Id, so an agent appears in at most one
            // row. Cascade.All saves, updates and deletes the agent along with this row, and
            // Not.LazyLoad fetches it immediately rather than as a proxy.
            this.References(o => o.Agent).Column("Agent_Id").Unique().Cascade.All().Not.LazyLoad();
            // The same rules apply to the pulse information: each PulseInfo_Id is used by one row
            // at most, and it is persisted and loaded together with the row.
            this.References(o => o.PulseInfo).Column("PulseInfo_Id").Unique().Cascade.All().Not.LazyLoad();
        }
        #endregion
	}
}
