/*
 * Extends the agent-enrolled base map with address columns, a fixed row filter, and a one-to-many
 * History collection from wp_pm_wu_agent_history_entry keyed by Agent_id.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Mapping.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.PatchManagement.ReadOnly;

namespace Miletia.Dao.Mapping.PatchManagement
{
    internal class WindowsUpdatesHistoryQuickReportMap : AgentEnrolledBaseMap<WindowsUpdatesHistoryQuickReportPoco>
    {
        public WindowsUpdatesHistoryQuickReportMap()
        {
            Map(x => x.IpAddress);
            Map(x => x.MacAddress);

            // Interpolation turns {0} and {1} into the literals 0 and 1, so the filter text is
            // fixed.
            Where($"Licence = {0} AND Removed = 0 AND EnrollementState = {1}");

            HasMany(x => x.History)
                .Table("wp_pm_wu_agent_history_entry")
                .KeyColumn("Agent_id");
        }
    }
}
