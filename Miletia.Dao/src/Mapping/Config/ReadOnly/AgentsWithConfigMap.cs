/*
 * Defines Fluent NHibernate mappings that load agent rows from wp_agent into lightweight POCOs for
 * dashboards, quick reports, tags, connectivity and group views. Each map derived from
 * AgentEnrolledBaseMap adds a Where clause, so only fully licensed, non-removed, enrolled agents
 * are loaded. These maps then add computed columns from SQL formulas, a join to wp_lastpulse, or
 * collections read through join tables. The ClassMap-based maps declare their own table and id,
 * are marked read-only, and some use the read-write second-level cache.
 */
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Config;
using FluentNHibernate.Conventions;
using FluentNHibernate.Mapping;
using NHibernate;
using System;
using System.Linq;
using System.Linq.Expressions;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.ReadOnly;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.Tasks.ReadOnly;

namespace Miletia.Dao.Mapping.Config.ReadOnly
{
    /// <summary>
    /// Quick-report row carrying address fields, an Unknown flag, a connection state derived from
    /// pulse data, and an open-incident flag.
    /// </summary>
    internal class OnOffQuickReportMap : AgentEnrolledBaseMap<OnOffQuickReportPoco>
    {
        public OnOffQuickReportMap()
            : base()
        {
            // The enum values are cast to int before formatting, so the SQL compares numeric
            // column values. Rows that fail this filter are never materialized through this
            // entity.
            Where(
                String.Format("Licence = {0} AND Removed = 0 AND EnrollementState = {1}",
                    ((int)LicenseType.Full).ToString(),
                    ((int)EnrollementState.Enrolled).ToString()
                ));
            Map(x => x.IpAddress);
            Map(x => x.MacAddress);

            // Unknown is 1 only when OperatingSystemFamily equals 4. A NULL family fails the
            // comparison and falls to ELSE, giving 0.
            Map(x => x.Unknown).Formula(@"(CASE WHEN OperatingSystemFamily = 4 THEN 1 ELSE 0 END)")
            .Default("0");

            // Join to the LastPulseMap
            Join("wp_lastpulse", m =>
            {
                // Loads the pulse columns in the same SELECT through a SQL join instead of a
                // separate select per agent.
                m.Fetch.Join();
                // wp_lastpulse rows are matched by their agent_Id column against this agent's id.
                m.KeyColumn("agent_Id");
                m.Map(t => t.IsOnline).Column("IsOnline").Default("0");
                m.Map(t => t.MqttConnected).Column("MqttConnected").Default("0");
                // IsOnline NULL or 0 gives 0. IsOnline 1 with MqttConnected NULL or 0 gives 1.
                // Both set gives 2. COALESCE makes NULL flags count as 0.
                m.Map(t => t.AgentConnectionState)
                    .Formula(@"(CASE WHEN COALESCE(IsOnline, 0) = 0 THEN 0 WHEN COALESCE(MqttConnected, 0) = 0 THEN 1 ELSE 2 END)")
                    .Default($"{AgentConnectionState.Offline}");
            });
            // The unqualified Id refers to the outer agent row. For example, three open incidents
            // give count 3, which yields 1, and none yields 0, so the value is always 0 or 1.
            Map(t => t.InIncident)
                .Formula($@"(SELECT CASE count(*) WHEN 0 THEN 0 ELSE 1 END FROM wp_Incident_OnOff i_ WHERE i_.Agent_Id = Id AND i_.Status = {((int)IncidentOnOffStatus.Open).ToString()})")
                .Default("0");
        }
    }
    /// <summary>
    /// Dashboard row whose Updates collection is read one-to-many from wp_pm_wu_agent_update, keyed
    /// by Agent_Id.
    /// </summary>
    internal class UpdatesDashboardMap : AgentEnrolledBaseMap<UpdatesDashboardPoco>
    {

        public UpdatesDashboardMap()
            : base()
        {
            Where(
                String.Format("Licence = {0} AND Removed = 0 AND EnrollementState = {1}",
                    ((int)LicenseType.Full).ToString(),
                    ((int)EnrollementState.Enrolled).ToString()
                ));
            HasMany(x => x.Updates)
                .Table("wp_pm_wu_agent_update")
                .KeyColumn("Agent_Id");
        }
    }
    /// <summary>
    /// Dashboard row whose Tasks come from the wp_task_assigned join table. An agent with no
    /// assignments gets an empty collection.
    /// </summary>
    internal class TasksDashboardMap : AgentEnrolledBaseMap<TasksDashboardPoco>
    {

        public TasksDashboardMap()
            : base()
        {
            Where(
                String.Format("Licence = {0} AND Removed = 0 AND EnrollementState = {1}",
                    ((int)LicenseType.Full).ToString(),
                    ((int)EnrollementState.Enrolled).ToString()
                ));
            HasManyToMany(x => x.Tasks)
                .Table("wp_task_assigned")
                .ParentKeyColumn("Agent_Id")
                .ChildKeyColumn("Task_Id");
        }
    }
    /// <summary>
    /// Dashboard row exposing only the operating system name.
    /// </summary>
    internal class OsDashboardMap : AgentEnrolledBaseMap<OsDashboardPoco>
    {
        public OsDashboardMap()
            : base()
        {
            Where(
                String.Format("Licence = {0} AND Removed = 0 AND EnrollementState = {1}",
                    ((int)LicenseType.Full).ToString(),
                    ((int)EnrollementState.Enrolled).ToString()
                ));
                // Scalar subquery from the agent's Inventory_Id to the inventory row, then to its
                // operating system. OSName is NULL when either row is missing.
                Map(t => t.OSName)
                    .Formula("(SELECT os_.OsName FROM wp_inventory i_ INNER JOIN wp_system_operatingsystem os_ ON i_.OperatingSystem_Id = os_.Id WHERE i_.Id = Inventory_Id)");
            }
    }
    /// <summary>
    /// Same computed flags as OnOffQuickReportMap but without the IP and MAC address columns.
    /// </summary>
    internal class OnOffDashboardMap : AgentEnrolledBaseMap<OnOffDashboardPoco>
    {
        public OnOffDashboardMap()
            : base()
        {
            Where(
                String.Format("Licence = {0} AND Removed = 0 AND EnrollementState = {1}",
                    ((int)LicenseType.Full).ToString(),
                    ((int)EnrollementState.Enrolled).ToString()
                ));

            Map(x => x.Unknown).Formula(@"(CASE WHEN OperatingSystemFamily = 4 THEN 1 ELSE 0 END)")
            .Default("0");

            // Join to the LastPulseMap 
            Join("wp_lastpulse", m =>
            {
                m.Fetch.Join();
                m.KeyColumn("agent_Id");
                m.Map(t => t.IsOnline).Column("IsOnline").Default("0");
                m.Map(t => t.MqttConnected).Column("MqttConnected").Default("0");
                m.Map(t => t.AgentConnectionState)
                    .Formula(@"(CASE WHEN COALESCE(IsOnline, 0) = 0 THEN 0 WHEN COALESCE(MqttConnected, 0) = 0 THEN 1 ELSE 2 END)")
                    .Default($"{AgentConnectionState.Offline}");
            });
            Map(t => t.InIncident)
                .Formula($@"(SELECT CASE count(*) WHEN 0 THEN 0 ELSE 1 END FROM wp_Incident_OnOff i_ WHERE i_.Agent_Id = Id AND i_.Status = {((int)IncidentOnOffStatus.Open).ToString()})")
                .Default("0");
        }
    }

    /// <summary>
    /// Agent id paired with its inventory's applications. Both the entity and the collection use
    /// the read-write cache.
    /// </summary>
    internal sealed class AgentLightWithAppDetailsMap : ClassMap<AgentLightWithAppDetailsPoco>
    {
        public AgentLightWithAppDetailsMap(): base()
        {
            Cache.ReadWrite();
            ReadOnly();
            Table("wp_agent");
            Id(x => x.Id);
            Map(x => x.InventoryId).Column("Inventory_Id");
            // PropertyRef keys the collection on the InventoryId value instead of the agent id.
            // Apps rows whose Inventory_Id matches that value belong to this agent, so agents
            // sharing an inventory id get the same list.
            HasMany(x => x.Apps).PropertyRef(nameof(AgentLightWithAppDetailsPoco.InventoryId)).KeyColumn("Inventory_Id").Cache.ReadWrite();

        }
    }
    /// <summary>
    /// Tag view over wp_agent with no Where clause, so removed and unenrolled agents are included.
    /// </summary>
    internal sealed class AgentTagsMap : ClassMap<AgentTagsPoco>
    {
        public AgentTagsMap()
            : base()
        {
            ReadOnly();
            Table("wp_agent");
            Id(x => x.Id);
            Map(x => x.AgentIdentifier);
            Map(x => x.Tag1);
            Map(x => x.Tag2);
            Map(x => x.Tag3);
            Map(x => x.Tag4);
            Map(x => x.Tag5);
            Map(x => x.EnrollementState);
            Map(x => x.OSFamily).Column("OperatingSystemFamily")
                .AsEnum<Miletia.Manager.Common.Domain.Config.OSFamily>();
        }
    }

    /// <summary>
    /// Connectivity flags read straight from wp_lastpulse, one row per agent.
    /// </summary>
    internal sealed class LastPulseConnectivityMap : ClassMap<LastPulseConnectivityPoco>
    {
        public LastPulseConnectivityMap()
            : base()
        {
            ReadOnly();
            Table("wp_lastpulse");
            // Assigned means the id is the stored agent_Id value; NHibernate generates none.
            Id(x => x.agent_Id).GeneratedBy.Assigned();
            Map(x => x.IsOnline);
            Map(x => x.MqttConnected);
        }
    }

    /// <summary>
    /// Identifier view with licence, removal and enrollment columns left unfiltered, so callers
    /// must apply their own filtering.
    /// </summary>
    internal sealed class AgentIdentifierLightMap : ClassMap<AgentIdentifierLightPoco>
    {
        public AgentIdentifierLightMap()
            : base()
        {
            ReadOnly();
            Table("wp_agent");
            Id(x => x.Id);
            // The index name only matters when NHibernate generates or updates the schema.
            Map(x => x.Identifier).Column("AgentIdentifier").Index("agent_identifier_index");
            Map(x => x.IpAddress);
            Map(x => x.MachineName);
            Map(x => x.Licence);
            Map(x => x.Removed);
            Map(x => x.EnrollementState);
            Map(x => x.DeviceAgentVersion);
            Map(x => x.OSFamily).Column("OperatingSystemFamily")
                .AsEnum<Miletia.Manager.Common.Domain.Config.OSFamily>();
            // Not.LazyLoad makes loading an agent fetch its group as well, instead of leaving a
            // proxy.
            References(x => x.Group).Column("Group_Id").Not.LazyLoad();
        }
    }

    /// <summary>
    /// Group-hierarchy view where the group and its seven level ids are plain integer columns, not
    /// references.
    /// </summary>
    internal sealed class AgentGroupViewMap : ClassMap<AgentGroupViewPoco>
    {
        public AgentGroupViewMap() : base()
        {
            ReadOnly();
            Cache.ReadWrite();
            Table("wp_agent");
            Id(x => x.Id);
            Map(x => x.MachineName);
            Map(x => x.AgentIdentifier);
            Map(x => x.EnrollementState);
            Map(x => x.Removed);
            Map(x => x.License).Column("Licence");
            Map(x => x.OSFamily).Column("OperatingSystemFamily")
                .AsEnum<Miletia.Manager.Common.Domain.Config.OSFamily>();
            Map(x => x.InventoryId).Column("Inventory_Id");
            // Default("0") sets the schema default for these id columns. Loaded values come from
            // the row as stored.
            Map(x => x.Group).Column("Group_Id").Default("0").Index("agent_group_index");
            Map(x => x.GroupLevel1).Column("GroupLevel1_Id").Default("0");
            Map(x => x.GroupLevel2).Column("GroupLevel2_Id").Default("0");
            Map(x => x.GroupLevel3).Column("GroupLevel3_Id").Default("0");
            Map(x => x.GroupLevel4).Column("GroupLevel4_Id").Default("0");
            Map(x => x.GroupLevel5).Column("GroupLevel5_Id").Default("0");
            Map(x => x.GroupLevel6).Column("GroupLevel6_Id").Default("0");
            Map(x => x.GroupLevel7).Column("GroupLevel7_Id").Default("0");
            // Applications linked through the wp_application_global_agent join table.
            // Cascade.SaveUpdate applies save and update to the linked applications when the
            // collection is flushed.
            HasManyToMany(p => p.Apps)
                .Table("wp_application_global_agent")
                .ParentKeyColumn("Agent_Id")
                .ChildKeyColumn("Application_Id")
                .Cascade.SaveUpdate()
                .Cache.ReadWrite();
        }
    }

    /// <summary>
    /// Quick-report row with the agent IP address and its tasks assigned through wp_task_assigned.
    /// </summary>
    internal class RemoteControlQuickReportMap : AgentEnrolledBaseMap<RemoteControlQuickReportPoco>
    {
        public RemoteControlQuickReportMap()
            : base()
        {
            Where(
                String.Format("Licence = {0} AND Removed = 0 AND EnrollementState = {1}",
                    ((int)LicenseType.Full).ToString(),
                    ((int)EnrollementState.Enrolled).ToString()
                ));

            Map(x => x.IpAddress);

            HasManyToMany(x => x.Tasks)
                .Table("wp_task_assigned")
                .ParentKeyColumn("Agent_Id")
                .ChildKeyColumn("Task_Id");
        }
    }
}
