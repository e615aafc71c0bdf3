/*
 * Registers the columns an agent report can show, maps each column name to an NHibernate
 * projection, and adds the agent filters and left joins those columns need. Most computed columns
 * are per-agent scalar subqueries kept as SQL text with a {0} slot for the agent id. On MySQL the
 * slot becomes ?1 and the text is inlined. On SQL Server the slot becomes @AgentId and the text
 * goes through CreateSqlFunction. Either way the agent's Id is bound as the argument. Every method
 * picks its alias by T: rootPoco when the query is over AgentPoco, otherwise an alias named agent.
 */
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Miletia.Common;
using Miletia.Common.Manager;
using Miletia.Common.Mqtt.PatchManagement;
using Miletia.Dao.Dialect;
using Miletia.Dao.Models.PatchManagement;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.PatchManagement;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;
using Miletia.ReportingEngine.Builders.Group;
using Miletia.ReportingEngine.Builders.Inventory;
using Miletia.ReportingEngine.Query.Filters;
using System.Linq;
using Miletia.ReportingEngine.Builders.CustomTypes;
using Miletia.ReportingEngine.Query;
using System;
using System.Collections.Generic;

namespace Miletia.ReportingEngine.Builders
{
    public class QueryBuilderAgent : QueryBuilder<AgentPoco>
    {
        /// <summary>
        /// Online state as a number from 0 to 3. OperatingSystemFamily 4 gives 3. Otherwise a zero
        /// or missing IsOnline gives 0, and any other IsOnline gives IsOnline plus MqttConnected,
        /// with a NULL MqttConnected counted as 0. Example: IsOnline 1 with MqttConnected 1 gives
        /// 2; IsOnline 1 with MqttConnected NULL gives 1. GetIsOnlineProjection fills the {0} slot.
        /// </summary>
        private const string IsOnlineMySql = "SELECT (IF(agentIO.OperatingSystemFamily = 4, 3, IF(lastpulse.IsOnline = 0 OR lastpulse.IsOnline IS NULL, 0, CAST(lastpulse.IsOnline AS SIGNED) + CAST(COALESCE(lastpulse.MqttConnected, 0) AS SIGNED)))) FROM wp_agent_pulse agent_pulse LEFT OUTER JOIN wp_agent agentIO ON agent_pulse.Agent_Id = agentIO.Id LEFT OUTER JOIN wp_lastpulse lastpulse ON agent_pulse.Agent_Id = lastpulse.Agent_Id WHERE agentIO.Id = {0}";
        /// <summary>
        /// SQL Server form of the same 0 to 3 rule, written with nested CASE, convert and ISNULL
        /// instead of IF and COALESCE. The family test still comes first, so family 4 gives 3 even
        /// when wp_lastpulse has no row for the agent.
        /// </summary>
        private const string IsOnlineSqlServer = "SELECT (CASE agentIO.OperatingSystemFamily WHEN 4 THEN 3 ELSE (CASE WHEN lastpulse.IsOnline = 0 OR lastpulse.IsOnline IS NULL THEN 0 ELSE convert(int, lastpulse.IsOnline) + ISNULL(convert(int, lastpulse.MqttConnected), 0) END) END) FROM wp_agent_pulse agent_pulse LEFT OUTER JOIN wp_agent agentIO ON agent_pulse.Agent_Id = agentIO.Id LEFT OUTER JOIN wp_lastpulse lastpulse ON agent_pulse.Agent_Id = lastpulse.Agent_Id WHERE agentIO.Id = {0}";
        /// <summary>
        /// The query starts from wp_agent_pulse, so an agent with no row there gives no row and the
        /// scalar result is NULL. A pulse row with no matching wp_lastpulse row also gives NULL
        /// through the outer join.
        /// </summary>
        private const string LastPulse = "SELECT lastpulse.LastPulse FROM wp_agent_pulse agent_pulse LEFT OUTER JOIN wp_agent agentLP ON agent_pulse.Agent_Id = agentLP.Id LEFT OUTER JOIN wp_lastpulse lastpulse ON agent_pulse.Agent_Id = lastpulse.Agent_Id WHERE agentLP.Id = {0}";
        /// <summary>
        /// MQTT flag from the same last-pulse join as LastPulse; it is NULL in the same two cases.
        /// </summary>
        private const string MqttConnected = "SELECT lastpulse.MqttConnected FROM wp_agent_pulse agent_pulse LEFT OUTER JOIN wp_agent agentLP ON agent_pulse.Agent_Id = agentLP.Id LEFT OUTER JOIN wp_lastpulse lastpulse ON agent_pulse.Agent_Id = lastpulse.Agent_Id WHERE agentLP.Id = {0}";
        /// <summary>
        /// Counts the agent's task assignments whose task is not Removed, not Hidden and not
        /// flagged Acknowledgement; each wp_task_assigned row counts once. Like every count here,
        /// it gives 0 rather than NULL when nothing matches.
        /// </summary>
        private const string SentTasksQuantity = "SELECT count(*) FROM wp_task_assigned task_assigned inner join wp_task task on task.Id = task_assigned.Task_Id WHERE task_assigned.Agent_Id = {0} AND task.Removed = 0 AND task.Hidden = 0 AND task.Acknowledgement = 0";
        /// <summary>
        /// Same task filters as SentTasksQuantity plus task_assigned.Error = 1, so for one agent
        /// this count is never larger than the sent count.
        /// </summary>
        private const string FailedTasksQuantity = "SELECT count(*) FROM wp_task_assigned task_assigned inner join wp_task task on task.Id = task_assigned.Task_Id WHERE task_assigned.Error = 1 and task_assigned.Agent_Id = {0} AND task.Removed = 0 AND task.Hidden = 0  AND task.Acknowledgement = 0";
        /// <summary>
        /// Running assignments of tasks in State 3, joined to their commands, skipping command
        /// types that end in UnlistmentCommand. count(*) counts joined rows, so one running task
        /// with two matching command rows adds 2 to the result.
        /// </summary>
        private const string ProcessingTasksQuantity = "SELECT count(*) FROM wp_task_assigned task_assigned inner join wp_task task on task.Id = task_assigned.Task_Id inner join wp_task_command command on task.Id = command.Task_Id WHERE task_assigned.Running = 1 and task.State = 3 and command.CommandType NOT LIKE '%UnlistmentCommand' and task_assigned.Agent_Id = {0}  AND task.Removed = 0 AND task.Hidden = 0  AND task.Acknowledgement = 0";
        /// <summary>
        /// Already written with ?1 and wrapped in parentheses, so GetIsInIncidentProjection uses it
        /// without string.Format. Gives 1 when the agent has at least one incident with Status 2,
        /// and 0 otherwise.
        /// </summary>
        private const string IsInIncidentMySql = "(SELECT (IF(count(incident.Status) = 0, 0, 1)) FROM wp_incident_management incident WHERE incident.Status = 2 and incident.Agent_Id = ?1)";
        private const string IsInIncidentSqlServer = "SELECT CASE count(Id) WHEN 0 THEN 0 ELSE 1 END FROM wp_incident_management WHERE wp_incident_management.Agent_Id = @AgentId AND wp_incident_management.Status = 2";
        /// <summary>
        /// An expression, not a query. ?1 is WriteFiltersAvailable, ?2 WriteFilterState and ?3
        /// WriteFilterType, in the order of GetWriteFilterProjection's parameters. When available
        /// is 0 it returns the type, or 'NOT_AVAILABLE' if the type is NULL. Otherwise a state of 0
        /// returns 'DISABLED' and any other state returns the type.
        /// </summary>
        private const string WriteFilterMySql = "(if(?1 = 0,if(?3 IS NULL, 'NOT_AVAILABLE', ?3),if(?2 = 0,'DISABLED', ?3)))";
        /// <summary>
        /// SQL Server form of WriteFilterMySql with named parameters. Example: available 1 and
        /// state 0 give 'DISABLED'; available 0 with a NULL type gives 'NOT_AVAILABLE'; available
        /// 1, state 1 and type 'X' give 'X'.
        /// </summary>
        private const string WriteFilterSqlServer = "CASE @WriteFiltersAvailable WHEN 0 THEN (CASE WHEN @WriteFilterType IS NULL THEN 'NOT_AVAILABLE' ELSE @WriteFilterType END) ELSE (CASE @WriteFilterState WHEN 0 THEN 'DISABLED' ELSE @WriteFilterType END) END";
        /// <summary>
        /// Counts the agent's monitoring-rule assignments where neither the assignment nor the rule
        /// is Removed and the rule's TypeAlert is not 1.
        /// </summary>
        private const string MonitoringRuleAssignedQuantity = "SELECT count(Id) FROM wp_monitoring_rule_assigned ruleAssigned inner join wp_monitoring_rule ruleMonito on ruleAssigned.MonitoringRule_Id = ruleMonito.Id where ruleAssigned.Removed = 0 AND ruleMonito.Removed = 0 AND ruleMonito.TypeAlert != 1 AND ruleAssigned.Agent_Id = {0}";
        /// <summary>
        /// Expression over ?1 UsbStorageDisable and ?2 UsbStorageReadOnly. Disable 0 with read-only
        /// 1 gives 1, disable 0 with any other read-only value gives 0, and a non-zero disable
        /// gives 2 whatever read-only holds.
        /// </summary>
        private const string GetUsbRightsMySql = "(if(?1 = 0,if(?2 = 1, 1, 0),2))";
        /// <summary>
        /// SQL Server form of GetUsbRightsMySql. The 0, 1 or 2 it returns is typed as UsbRight by
        /// GetUsbRightProjection.
        /// </summary>
        private const string GetUsbRightsSqlServer = "CASE @UsbStorageDisable WHEN 0 THEN (CASE @UsbStorageReadOnly WHEN 1 THEN 1 ELSE 0 END) ELSE 2 END";
        /// <summary>
        /// Percentage of the agent's conformity results that are Compliant: each row scores 100 or
        /// 0 and the scores are averaged. Example: 2 compliant rows out of 3 average 200/3, about
        /// 66. An agent with no result rows gives NULL.
        /// </summary>
        private const string ConformityResult = "SELECT avg(CASE Compliant WHEN 1 THEN 100 ELSE 0 END) FROM wp_conformity_template_results result WHERE AgentId = {0}";
        /// <summary>
        /// Declared static rather than const, but it is used the same way. When the agent has no
        /// ProViewer row with a non-NULL FeatureAvailable, the query returns the VNC row's
        /// FeatureInstalled; otherwise it returns ProViewer's FeatureAvailable. {0} appears three
        /// times, and string.Format fills every slot with the same placeholder.
        /// </summary>
        private static string ProViewerAvailableRetroCompatibility = @"SELECT CASE (SELECT count(remote_services.FeatureAvailable) FROM wp_remote_services remote_services LEFT OUTER JOIN wp_agent agentIO ON remote_services.agent_Id = agentIO.Id WHERE agentIO.Id = {0} and remote_services.Type = 'ProViewer') WHEN 0 THEN (SELECT remote_services.FeatureInstalled FROM wp_remote_services remote_services LEFT OUTER JOIN wp_agent agentIO ON remote_services.agent_Id = agentIO.Id WHERE agentIO.Id = {0} and remote_services.Type = 'VNC') ELSE (SELECT remote_services.FeatureAvailable FROM wp_remote_services remote_services LEFT OUTER JOIN wp_agent agentIO ON remote_services.agent_Id = agentIO.Id WHERE agentIO.Id = {0} and remote_services.Type = 'ProViewer') END";
        /// <summary>
        /// Each remote-service query reads one column from the agent's wp_remote_services row of a
        /// single Type. An agent with no row of that Type gives NULL.
        /// </summary>
        private const string RemoteDesktopAvailable = "SELECT remote_services.FeatureAvailable FROM wp_remote_services remote_services LEFT OUTER JOIN wp_agent agentIO ON remote_services.agent_Id = agentIO.Id WHERE agentIO.Id = {0} and remote_services.Type = 'RemoteDesktop'";
        private const string SecureShellAvailable = "SELECT remote_services.FeatureAvailable FROM wp_remote_services remote_services LEFT OUTER JOIN wp_agent agentIO ON remote_services.agent_Id = agentIO.Id WHERE agentIO.Id = {0} and remote_services.Type = 'SecureShell'";
        private const string TeamViewerAvailable = "SELECT remote_services.FeatureAvailable FROM wp_remote_services remote_services LEFT OUTER JOIN wp_agent agentIO ON remote_services.agent_Id = agentIO.Id WHERE agentIO.Id = {0} and remote_services.Type = 'TeamViewer'";
        /// <summary>
        /// Unlike the neighbouring flags, this one returns the ClientId text, which
        /// GetTeamViewerClientIdProjection types as string.
        /// </summary>
        private const string TeamViewerClientId = "SELECT remote_services.ClientId FROM wp_remote_services remote_services LEFT OUTER JOIN wp_agent agentIO ON remote_services.agent_Id = agentIO.Id WHERE agentIO.Id = {0} and remote_services.Type = 'TeamViewer'";
        /// <summary>
        /// Reads FeatureInstalled rather than FeatureAvailable. VNC and ProViewer each have an
        /// installed column and an available column.
        /// </summary>
        private const string VNCInstalled = "SELECT remote_services.FeatureInstalled FROM wp_remote_services remote_services LEFT OUTER JOIN wp_agent agentIO ON remote_services.agent_Id = agentIO.Id WHERE agentIO.Id = {0} and remote_services.Type = 'VNC'";
        private const string VNCAvailable = "SELECT remote_services.FeatureAvailable FROM wp_remote_services remote_services LEFT OUTER JOIN wp_agent agentIO ON remote_services.agent_Id = agentIO.Id WHERE agentIO.Id = {0} and remote_services.Type = 'VNC'";
        private const string ProViewerInstalled = "SELECT remote_services.FeatureInstalled FROM wp_remote_services remote_services LEFT OUTER JOIN wp_agent agentIO ON remote_services.agent_Id = agentIO.Id WHERE agentIO.Id = {0} and remote_services.Type = 'ProViewer'";
        private const string ProViewerAvailable = "SELECT remote_services.FeatureAvailable FROM wp_remote_services remote_services LEFT OUTER JOIN wp_agent agentIO ON remote_services.agent_Id = agentIO.Id WHERE agentIO.Id = {0} and remote_services.Type = 'ProViewer'";
        /// <summary>
        /// SQL Server only. CROSS APPLY OPENJSON reads the Username field from the last pulse's
        /// CurrentUser JSON. When that JSON is NULL, OPENJSON yields no row, so the scalar result
        /// is NULL.
        /// </summary>
        private const string CurrentUser = "SELECT Username FROM wp_agent_pulse agent_pulse LEFT OUTER JOIN wp_agent agentLP ON agent_pulse.Agent_Id = agentLP.Id LEFT OUTER JOIN wp_lastpulse lastpulse ON agent_pulse.Agent_Id = lastpulse.Agent_Id CROSS APPLY OPENJSON(lastpulse.CurrentUser) WITH (Username varchar(max) '$.Username') WHERE agentLP.Id = {0}";
        /// <summary>
        /// CurrentUser for MySQL, which has no OPENJSON: Username read with JSON_EXTRACT (NULL when
        /// the JSON is missing).
        /// </summary>
        private const string CurrentUserMySql = "SELECT JSON_UNQUOTE(JSON_EXTRACT(lastpulse.CurrentUser, '$.Username')) FROM wp_agent_pulse agent_pulse LEFT OUTER JOIN wp_agent agentLP ON agent_pulse.Agent_Id = agentLP.Id LEFT OUTER JOIN wp_lastpulse lastpulse ON agent_pulse.Agent_Id = lastpulse.Agent_Id WHERE agentLP.Id = {0}";
		/// <summary>
		/// Returns the whole CurrentUser JSON text without parsing it, so the same text serves both
		/// dialects. GetCurrentUserInfoProjection passes it to CreateSqlFunctionFor with UserInfo
		/// as the type.
		/// </summary>
		private const string CurrentUserInfo  = "SELECT lastpulse.CurrentUser AS CurrentUserInfo FROM wp_agent_pulse agent_pulse LEFT OUTER JOIN wp_agent agentLP ON agent_pulse.Agent_Id = agentLP.Id LEFT OUTER JOIN wp_lastpulse lastpulse ON agent_pulse.Agent_Id = lastpulse.Agent_Id WHERE agentLP.Id = {0}";
        /// <summary>
        /// The wp_pm_agent_info queries each read one column of the agent's row, keyed by AgentId.
        /// An agent without a row gives NULL, which fits the nullable types these columns are
        /// registered with.
        /// </summary>
        private const string IsCheckingUpdates = "SELECT pm_agent_info.IsCheckingUpdates FROM wp_pm_agent_info pm_agent_info WHERE pm_agent_info.AgentId = {0}";
        private const string LastUpdatesCheckDate = "SELECT pm_agent_info.LastUpdatesCheckDate FROM wp_pm_agent_info pm_agent_info WHERE pm_agent_info.AgentId = {0}";
        private const string LastUpdatesCheckStatus = "SELECT pm_agent_info.LastUpdatesCheckStatus FROM wp_pm_agent_info pm_agent_info WHERE pm_agent_info.AgentId = {0}";
        private const string LastUpdatesCheckError = "SELECT pm_agent_info.LastUpdatesCheckError FROM wp_pm_agent_info pm_agent_info WHERE pm_agent_info.AgentId = {0}";
        /// <summary>
        /// AvailableUpdates holds the JSON whose SoftwareRecommended, SoftwareOptional,
        /// DriverRecommended and DriverOptional counters the sums below read. This query returns
        /// the raw text, which is later typed as AvailableUpdatesDetails.
        /// </summary>
        private const string AvailableUpdates = "SELECT pm_agent_info.AvailableUpdates FROM wp_pm_agent_info pm_agent_info WHERE pm_agent_info.AgentId = {0}";
        /// <summary>
        /// Sum of the four counters when LastUpdatesCheckError is NULL, else -1. Example: counters
        /// 2, 1, 0 and 3 with no error give 6; any recorded error gives -1. OUTER APPLY keeps the
        /// agent's row when AvailableUpdates is NULL, so -1 still comes out for an error recorded
        /// without counters. No error and no JSON gives NULL.
        /// </summary>
        private const string TotalAvailableUpdates = "SELECT CASE WHEN pm_agent_info.LastUpdatesCheckError IS NULL THEN SoftwareRecommended + SoftwareOptional + DriverRecommended + DriverOptional ELSE -1 END FROM wp_pm_agent_info pm_agent_info OUTER APPLY OPENJSON(pm_agent_info.AvailableUpdates) WITH (SoftwareRecommended int '$.SoftwareRecommended', SoftwareOptional int '$.SoftwareOptional', DriverRecommended int '$.DriverRecommended', DriverOptional int '$.DriverOptional') WHERE pm_agent_info.AgentId = {0}";
        /// <summary>
        /// TotalAvailableUpdates for MySQL, which has no OPENJSON: the same counters read with
        /// JSON_EXTRACT (NULL when the JSON or a counter is missing).
        /// </summary>
        private const string TotalAvailableUpdatesMySql = "SELECT CASE WHEN pm_agent_info.LastUpdatesCheckError IS NULL THEN CAST(JSON_EXTRACT(pm_agent_info.AvailableUpdates, '$.SoftwareRecommended') AS SIGNED) + CAST(JSON_EXTRACT(pm_agent_info.AvailableUpdates, '$.SoftwareOptional') AS SIGNED) + CAST(JSON_EXTRACT(pm_agent_info.AvailableUpdates, '$.DriverRecommended') AS SIGNED) + CAST(JSON_EXTRACT(pm_agent_info.AvailableUpdates, '$.DriverOptional') AS SIGNED) ELSE -1 END FROM wp_pm_agent_info pm_agent_info WHERE pm_agent_info.AgentId = {0}";
        /// <summary>
        /// The partial sums use CROSS APPLY, so a NULL AvailableUpdates removes the row and the
        /// result is NULL. A counter missing from the JSON also makes the sum NULL. Unlike
        /// TotalAvailableUpdates, these ignore LastUpdatesCheckError. Example: SoftwareRecommended
        /// 4 and DriverRecommended 1 give 5.
        /// </summary>
        private const string RecommendedUpdatesAvailable = "SELECT SoftwareRecommended + DriverRecommended FROM wp_pm_agent_info pm_agent_info CROSS APPLY OPENJSON(pm_agent_info.AvailableUpdates) WITH (SoftwareRecommended int '$.SoftwareRecommended', DriverRecommended int '$.DriverRecommended') WHERE pm_agent_info.AgentId = {0}";
        /// <summary>
        /// Optional counterpart of RecommendedUpdatesAvailable; with all four counters present,
        /// recommended plus optional equals the total.
        /// </summary>
        private const string OptionalUpdatesAvailable = "SELECT SoftwareOptional + DriverOptional FROM wp_pm_agent_info pm_agent_info CROSS APPLY OPENJSON(pm_agent_info.AvailableUpdates) WITH (SoftwareOptional int '$.SoftwareOptional', DriverOptional int '$.DriverOptional') WHERE pm_agent_info.AgentId = {0}";
        /// <summary>
        /// Splits by kind instead of severity. With all four counters present, software plus driver
        /// equals recommended plus optional.
        /// </summary>
        private const string SoftwareUpdatesAvailable = "SELECT SoftwareRecommended + SoftwareOptional FROM wp_pm_agent_info pm_agent_info CROSS APPLY OPENJSON(pm_agent_info.AvailableUpdates) WITH (SoftwareRecommended int '$.SoftwareRecommended', SoftwareOptional int '$.SoftwareOptional') WHERE pm_agent_info.AgentId = {0}";
        /// <summary>
        /// Driver counterpart of SoftwareUpdatesAvailable, read the same way.
        /// </summary>
        private const string DriverUpdatesAvailable = "SELECT DriverRecommended + DriverOptional FROM wp_pm_agent_info pm_agent_info CROSS APPLY OPENJSON(pm_agent_info.AvailableUpdates) WITH (DriverRecommended int '$.DriverRecommended', DriverOptional int '$.DriverOptional') WHERE pm_agent_info.AgentId = {0}";
        /// <summary>
        /// The four partial sums for MySQL, read with JSON_EXTRACT as TotalAvailableUpdatesMySql
        /// reads them (NULL when the JSON or a counter is missing).
        /// </summary>
        private const string RecommendedUpdatesAvailableMySql = "SELECT CAST(JSON_EXTRACT(pm_agent_info.AvailableUpdates, '$.SoftwareRecommended') AS SIGNED) + CAST(JSON_EXTRACT(pm_agent_info.AvailableUpdates, '$.DriverRecommended') AS SIGNED) FROM wp_pm_agent_info pm_agent_info WHERE pm_agent_info.AgentId = {0}";
        private const string OptionalUpdatesAvailableMySql = "SELECT CAST(JSON_EXTRACT(pm_agent_info.AvailableUpdates, '$.SoftwareOptional') AS SIGNED) + CAST(JSON_EXTRACT(pm_agent_info.AvailableUpdates, '$.DriverOptional') AS SIGNED) FROM wp_pm_agent_info pm_agent_info WHERE pm_agent_info.AgentId = {0}";
        private const string SoftwareUpdatesAvailableMySql = "SELECT CAST(JSON_EXTRACT(pm_agent_info.AvailableUpdates, '$.SoftwareRecommended') AS SIGNED) + CAST(JSON_EXTRACT(pm_agent_info.AvailableUpdates, '$.SoftwareOptional') AS SIGNED) FROM wp_pm_agent_info pm_agent_info WHERE pm_agent_info.AgentId = {0}";
        private const string DriverUpdatesAvailableMySql = "SELECT CAST(JSON_EXTRACT(pm_agent_info.AvailableUpdates, '$.DriverRecommended') AS SIGNED) + CAST(JSON_EXTRACT(pm_agent_info.AvailableUpdates, '$.DriverOptional') AS SIGNED) FROM wp_pm_agent_info pm_agent_info WHERE pm_agent_info.AgentId = {0}";
        /// <summary>
        /// Read only in GetPatchManagementEnabledProjection, where it feeds the last two tests of
        /// the status chain.
        /// </summary>
        private const string WindowsUpdateServiceDisabled = "SELECT pm_agent_info.WindowsUpdateServiceDisabled FROM wp_pm_agent_info pm_agent_info WHERE pm_agent_info.AgentId = {0}";

        /// <summary>
        /// Fallback for GetProperty. A column name that matches no case is looked up here, and a
        /// name with no entry yields null.
        /// </summary>
        private Dictionary<string, IProjection> extendedProjections = new Dictionary<string, IProjection>();

        /// <summary>
        /// Passes no query and user id 0 to the base.
        /// </summary>
        public QueryBuilderAgent(ISession session) : base(session, null, 0)
        {
        }

        /// <summary>
        /// Main constructor. The query and user id go to the base, and userId defaults to 0.
        /// </summary>
        public QueryBuilderAgent(ISession session, ReportingQuery query, int userId = 0) : base(session, query, userId)
        {
        }

        /// <summary>
        /// For callers that have a user id but no query yet.
        /// </summary>
        public QueryBuilderAgent(ISession session, int userId) : base(session, null, userId)
        {
        }

        /// <summary>
        /// Registers the child builders that serve nested columns. Each key matches a column key
        /// registered in InitializeProperties. Inventory, DisplayCurrent, DeviceSecurity and
        /// DeviceHealth are also alias names that AddJoinAlias joins.
        /// </summary>
        protected override void InitializeSubBuilders()
        {
            SubBuilders.Add("Inventory", new QueryBuilderInventory(Session));
            // IsCollection is set on ApplicationsGlobal, MonitoringRule and Plugins, and on no
            // other sub-builder registered here.
            SubBuilders.Add("ApplicationsGlobal", new QueryBuilderApplicationGlobal(Session) { IsCollection = true });
            SubBuilders.Add("DisplayCurrent", new QueryBuilderDisplay(Session));
            // AddGroupsFilter fetches this entry by the key Groups and casts it to
            // QueryBuilderGroups. A different key or type here would make that call fail.
            SubBuilders.Add("Groups", new QueryBuilderGroups(Session, null));
            SubBuilders.Add("Tags", new QueryBuilderTag(Session));
            SubBuilders.Add("MonitoringRule", new QueryBuilderMonitoringRule(Session) { IsCollection = true });
            SubBuilders.Add("Plugins", new QueryBuilderPluginsAgent(Session) { IsCollection = true });
            SubBuilders.Add("DeviceSecurity", new QueryBuilderDeviceSecurity(Session));
            SubBuilders.Add("DeviceHealth", new QueryBuilderDeviceHealth(Session));
            SubBuilders.Add("Android", new QueryBuilderAndroid(Session));

            // The three optional builders are added only when HasData is true for currentUserId.
            // InitializeProperties makes the same three checks, so a column and its builder are
            // added together as long as HasData answers the same both times.
            if (QueryBuilderCustomField.CustomFieldColumns.HasData(currentUserId))
            {
                SubBuilders.Add("CustomField", new QueryBuilderCustomField(Session, currentUserId));
            }

            // The conformity builder is keyed ConformityTemplate, not Conformity. Conformity is
            // the separate computed percentage column.
            if (QueryBuilderConformity.ConformityColumns.HasData(currentUserId))
            {
                SubBuilders.Add("ConformityTemplate", new QueryBuilderConformity(Session, currentUserId));
            }
            
            // The per-rule details builder, added under the same kind of HasData check as the two
            // before it.
            if (QueryBuilderMonitoringRuleDetails.MonitoringRuleColumns.HasData(currentUserId))
            {
                SubBuilders.Add("MonitoringRuleDetails", new QueryBuilderMonitoringRuleDetails(Session, currentUserId));
            }
        }

        /// <summary>
        /// Registers every column an agent report can offer. Each is keyed by an expression that
        /// names it: a rootPoco member for mapped fields, or a string for computed and nested
        /// columns. Each Property carries the value type, the devicesList flag, a translation key
        /// and, for most, a GroupName.
        /// </summary>
        protected override void InitializeProperties()
        {
            devicesListProperties.Add(() => rootPoco.AgentIdentifier, new Property(typeof(Guid), devicesList: true, propNameTranslationKey: "QueryAgent_AgentIdentifier") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.AgentStartDate, new Property(typeof(DateTime), devicesList: true, propNameTranslationKey: "QueryAgent_AgentStartDate") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.CreateDate, new Property(typeof(DateTime), devicesList: true, propNameTranslationKey: "QueryAgent_CreateDate") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.CurrentTimeZone, new Property(typeof(string), devicesList: true, propNameTranslationKey: "QueryAgent_CurrentTimeZone") { GroupName = "OperatingSystemSettings" });
            devicesListProperties.Add(() => rootPoco.DeviceAgentVersion, new Property(typeof(string), devicesList: true, propNameTranslationKey: "QueryAgent_DeviceAgentVersion") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.DeviceStartDate, new Property(typeof(DateTime), devicesList: true, propNameTranslationKey: "QueryAgent_DeviceStartDate") { GroupName = "AgentInformation" });
            // A null type is used for the columns that have a sub-builder of the same name, and
            // also for Networks, whose GetProperty projection is a count.
            devicesListProperties.Add(() => rootPoco.DisplayCurrent, new Property(null, devicesList: true, propNameTranslationKey: "QueryAgent_DisplayCurrent"));
            devicesListProperties.Add(() => rootPoco.Domain, new Property(typeof(string), devicesList: true, propNameTranslationKey: "QueryAgent_Domain") { GroupName = "OperatingSystemSettings" });
            devicesListProperties.Add(() => rootPoco.EnrollementDate, new Property(typeof(DateTime), devicesList: true, propNameTranslationKey: "QueryAgent_EnrollementDate") { GroupName = "AgentInformation" });
            // Among the plain fields, EnrollementState, NetworkAddress, Networks, OSFamily,
            // OperatingSystemType and Removed are registered with devicesList false.
            devicesListProperties.Add(() => rootPoco.EnrollementState, new Property(typeof(EnrollementState), devicesList: false, propNameTranslationKey: "QueryAgent_EnrollementState") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.Inventory, new Property(null, devicesList: true, propNameTranslationKey: "QueryAgent_Inventory"));
            devicesListProperties.Add(() => rootPoco.IpAddress, new Property(typeof(string), devicesList: true, propNameTranslationKey: "QueryAgent_IpAddress") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.KeyboardLanguage, new Property(typeof(string), devicesList: true, propNameTranslationKey: "QueryAgent_KeyboardLanguage") { GroupName = "OperatingSystemSettings" });
            devicesListProperties.Add(() => rootPoco.LastAgentInfo, new Property(typeof(DateTime), devicesList: true, propNameTranslationKey: "QueryAgent_LastAgentInfo") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.LastInventory, new Property(typeof(DateTime), devicesList: true, propNameTranslationKey: "QueryAgent_LastInventory") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.MacAddress, new Property(typeof(string), devicesList: true, propNameTranslationKey: "QueryAgent_MacAddress") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.MachineName, new Property(typeof(string), devicesList: true, propNameTranslationKey: "QueryAgent_MachineName") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.IsInPersistance, new Property(typeof(bool), devicesList: true, propNameTranslationKey: "QueryAgent_IsInPersistance") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.NetworkAddress, new Property(typeof(string), devicesList: false, propNameTranslationKey: "QueryAgent_NetworkAddress") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.Networks, new Property(null, devicesList: false, propNameTranslationKey: "QueryAgent_Networks") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.ProductName, new Property(typeof(string), devicesList: true, propNameTranslationKey: "QueryAgent_ProductName") { GroupName = "AgentInformation" });
            // OSFamily is also what GetIsWindowsOS tests when patch management status is derived.
            devicesListProperties.Add(() => rootPoco.OSFamily, new Property(typeof(OSFamily), devicesList: false, propNameTranslationKey: "QueryAgent_OSFamily") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.OperatingSystemType, new Property(typeof(OperatingSystemType), devicesList: false, propNameTranslationKey: "QueryAgent_OperatingSystemType") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.PlatformVersion, new Property(typeof(string), devicesList: true, propNameTranslationKey: "QueryAgent_PlatformVersion") { GroupName = "OperatingSystemSettings" });
            // Removed has no GroupName; GetProperty reads it straight from the alias.
            devicesListProperties.Add(() => rootPoco.Removed, new Property(typeof(bool), devicesList: false, propNameTranslationKey: "QueryAgent_Removed"));
            // nameof on a type or on one of the SQL constants gives a plain string such as
            // WriteFilter or LastPulse. GetProperty switches on that same string, so renaming the
            // constant also renames the column key.
            devicesListProperties.Add(() => nameof(WriteFilter), new Property(typeof(WriteFilter), devicesList: true, propNameTranslationKey: "QueryAgent_WriteFilter") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.InformativeComment, new Property(typeof(string), devicesList: true, propNameTranslationKey: "QueryAgent_InformativeComment") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.InformativeComment2, new Property(typeof(string), devicesList: true, propNameTranslationKey: "QueryAgent_InformativeComment2") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.InformativeComment3, new Property(typeof(string), devicesList: true, propNameTranslationKey: "QueryAgent_InformativeComment3") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.InformativeComment4, new Property(typeof(string), devicesList: true, propNameTranslationKey: "QueryAgent_InformativeComment4") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => rootPoco.InformativeComment5, new Property(typeof(string), devicesList: true, propNameTranslationKey: "QueryAgent_InformativeComment5") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => nameof(LastPulse), new Property(typeof(DateTime), devicesList: true, propNameTranslationKey: "QueryAgent_LastPulse") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => nameof(MqttConnected), new Property(typeof(bool), devicesList: true, propNameTranslationKey: "QueryAgent_MqttConnected") { GroupName = "AgentInformation" });
            // IsOnline, Tags, Groups and Android are keyed by string literals, which GetProperty
            // and the sub-builder keys must match exactly.
            devicesListProperties.Add(() => "IsOnline", new Property(typeof(bool), devicesList: true, propNameTranslationKey: "QueryAgent_IsOnline") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => "Tags", new Property(null, devicesList: true, propNameTranslationKey: "QueryAgent_Tags"));
            // The three task counts are registered with devicesList false and share the
            // TasksInformation group.
            devicesListProperties.Add(() => nameof(SentTasksQuantity), new Property(typeof(int), devicesList: false, propNameTranslationKey: "QueryAgent_SentTasksQuantity") { GroupName = "TasksInformation" });
            devicesListProperties.Add(() => nameof(ProcessingTasksQuantity), new Property(typeof(int), devicesList: false, propNameTranslationKey: "QueryAgent_ProcessingTasksQuantity") { GroupName = "TasksInformation" });
            devicesListProperties.Add(() => nameof(FailedTasksQuantity), new Property(typeof(int), devicesList: false, propNameTranslationKey: "QueryAgent_FailedTasksQuantity") { GroupName = "TasksInformation" });
            devicesListProperties.Add(() => "IsInIncident", new Property(typeof(bool), devicesList: true, propNameTranslationKey: "QueryAgent_IsInIncident") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => "Groups", new Property(null, devicesList: true, propNameTranslationKey: "QueryAgent_Groups"));
            devicesListProperties.Add(() => "Android", new Property(null, devicesList: true, propNameTranslationKey: "QueryAgent_Android"));
            // The assigned-rule count sits in AgentInformation. The MonitoringRule entry after it
            // is the nested collection served by its sub-builder.
            devicesListProperties.Add(() => nameof(MonitoringRuleAssignedQuantity), new Property(typeof(int), devicesList: true, propNameTranslationKey: "QueryAgent_MonitoringRuleAssignedQuantity") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => "MonitoringRule", new Property(null, devicesList: true, propNameTranslationKey: "QueryAgent_MonitoringRules"));            

            // Same HasData check as in InitializeSubBuilders; this key must equal the CustomField
            // sub-builder key.
            if (QueryBuilderCustomField.CustomFieldColumns.HasData(currentUserId))
            {
                // This call passes the translation key as the third positional argument, where the
                // other calls name it.
                devicesListProperties.Add(() => "CustomField", new Property(null, devicesList: true, "DevicesList_Groups_CustomFields"));
            }

            if (QueryBuilderConformity.ConformityColumns.HasData(currentUserId))
            {
                // The nested conformity column is keyed ConformityTemplate. The Conformity entry
                // registered further down is the int percentage from GetConformityProjection.
                devicesListProperties.Add(() => "ConformityTemplate", new Property(null, devicesList: true, propNameTranslationKey: "QueryAgent_Conformity"));
            }

            // The per-rule details column, registered under the same HasData check as its builder.
            if (QueryBuilderMonitoringRuleDetails.MonitoringRuleColumns.HasData(currentUserId))
            {
                devicesListProperties.Add(() => "MonitoringRuleDetails", new Property(null, devicesList: true, propNameTranslationKey: "MonitoringRules_OneRule"));
            }
            
            // Plugins is the one nested column registered with devicesList false.
            devicesListProperties.Add(() => "Plugins", new Property(null, devicesList: false, propNameTranslationKey: "QueryAgent_Plugins"));
            devicesListProperties.Add(() => "DeviceSecurity", new Property(null, devicesList: true, propNameTranslationKey: "QueryAgent_DeviceSecurity"));
            devicesListProperties.Add(() => "DeviceHealth", new Property(null, devicesList: true, propNameTranslationKey: "QueryAgent_DeviceHealth"));
            devicesListProperties.Add(() => nameof(UsbRight), new Property(typeof(UsbRight), devicesList: true, propNameTranslationKey: "QueryAgent_GetUsbRights") { GroupName = "AgentInformation" });
            // Shares the translation key of the ConformityTemplate column but is a separate int
            // value computed by ConformityResult.
            devicesListProperties.Add(() => "Conformity", new Property(typeof(int), devicesList: true, propNameTranslationKey: "QueryAgent_Conformity") { GroupName = "AgentInformation" });
            // The remote-service flags are registered as bool; the underlying SQL gives NULL for
            // an agent with no row of the matching Type.
            devicesListProperties.Add(() => nameof(RemoteDesktopAvailable), new Property(typeof(bool), devicesList: true, propNameTranslationKey: "QueryAgent_RemoteDesktopAvailable") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => nameof(SecureShellAvailable), new Property(typeof(bool), devicesList: true, propNameTranslationKey: "QueryAgent_SecureShellAvailable") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => nameof(TeamViewerAvailable), new Property(typeof(bool), devicesList: true, propNameTranslationKey: "QueryAgent_TeamViewerAvailable") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => nameof(TeamViewerClientId), new Property(typeof(string), devicesList: true, propNameTranslationKey: "QueryAgent_TeamViewerClientId") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => nameof(VNCInstalled), new Property(typeof(bool), devicesList: true, propNameTranslationKey: "QueryAgent_VNCInstalled") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => nameof(VNCAvailable), new Property(typeof(bool), devicesList: true, propNameTranslationKey: "QueryAgent_VNCAvailable") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => nameof(ProViewerInstalled), new Property(typeof(bool), devicesList: true, propNameTranslationKey: "QueryAgent_ProViewerInstalled") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => nameof(ProViewerAvailable), new Property(typeof(bool), devicesList: true, propNameTranslationKey: "QueryAgent_ProViewerAvailable") { GroupName = "AgentInformation" });
            devicesListProperties.Add(() => nameof(CurrentUser), new Property(typeof(string), devicesList: true, propNameTranslationKey: "QueryAgent_CurrentUser") { GroupName = "AgentInformation" });
			// CurrentUserInfo has no translation key and devicesList false. Its value type is
			// UserInfo, the same type given to CreateSqlFunctionFor in
			// GetCurrentUserInfoProjection.
			devicesListProperties.Add(() => nameof(CurrentUserInfo), new Property(typeof(Common.Mqtt.UserInfo), devicesList: false, propNameTranslationKey: null));
			devicesListProperties.Add(() => rootPoco.RebootRequired, new Property(typeof(bool), devicesList: true, propNameTranslationKey: "QueryAgent_RebootRequired") { GroupName = "AgentInformation" });
            
            // Its value comes from the status chain in GetPatchManagementEnabledProjection rather
            // than from a single column.
            devicesListProperties.Add(() => "PatchManagementEnabled", new Property(typeof(bool), devicesList: true, propNameTranslationKey: "QueryAgent_PatchManagementEnabled") { GroupName = "PatchManagement" });
            // IsCheckingUpdates, AvailableUpdates and CurrentUserInfo are the three entries with a
            // null translation key.
            devicesListProperties.Add(() => nameof(IsCheckingUpdates), new Property(typeof(bool?), devicesList: false, propNameTranslationKey: null));
            devicesListProperties.Add(() => nameof(LastUpdatesCheckDate), new Property(typeof(DateTime?), devicesList: true, propNameTranslationKey: "QueryAgent_LastUpdatesCheckDate") { GroupName = "PatchManagement" });
            devicesListProperties.Add(() => nameof(LastUpdatesCheckStatus), new Property(typeof(UpdatesCheckStatus?), devicesList: true, propNameTranslationKey: "QueryAgent_LastUpdatesCheckStatus") { GroupName = "PatchManagement" });
            devicesListProperties.Add(() => nameof(LastUpdatesCheckError), new Property(typeof(string), devicesList: true, propNameTranslationKey: "QueryAgent_LastUpdatesCheckError") { GroupName = "PatchManagement" });            
            devicesListProperties.Add(() => nameof(AvailableUpdates), new Property(typeof(AvailableUpdatesDetails), devicesList: false, propNameTranslationKey: null));
            // The total can also be -1, which the SQL returns when LastUpdatesCheckError is set,
            // or NULL when there is no data.
            devicesListProperties.Add(() => nameof(TotalAvailableUpdates), new Property(typeof(int), devicesList: true, propNameTranslationKey: "QueryAgent_TotalAvailableUpdates") { GroupName = "PatchManagement" });
            // The four partial counts are registered as int? because their SQL yields NULL
            // whenever a counter or the JSON is missing.
            devicesListProperties.Add(() => nameof(RecommendedUpdatesAvailable), new Property(typeof(int?), devicesList: true, propNameTranslationKey: "QueryAgent_RecommendedUpdatesAvailable") { GroupName = "PatchManagement" });
            devicesListProperties.Add(() => nameof(OptionalUpdatesAvailable), new Property(typeof(int?), devicesList: true, propNameTranslationKey: "QueryAgent_OptionalUpdatesAvailable") { GroupName = "PatchManagement" });
            devicesListProperties.Add(() => nameof(SoftwareUpdatesAvailable), new Property(typeof(int?), devicesList: true, propNameTranslationKey: "QueryAgent_SoftwareUpdatesAvailable") { GroupName = "PatchManagement" });
            devicesListProperties.Add(() => nameof(DriverUpdatesAvailable), new Property(typeof(int?), devicesList: true, propNameTranslationKey: "QueryAgent_DriverUpdatesAvailable") { GroupName = "PatchManagement" });
            
            // Registered last, under the same key as the ApplicationsGlobal sub-builder that
            // serves it.
            devicesListProperties.Add(() => "ApplicationsGlobal", new Property(null, devicesList: true, propNameTranslationKey: "QueryInventory_ApplicationsInstalled"));
        }

        /// <summary>
        /// Restricts the query to one agent through a string value filter on AgentIdentifier.
        /// LockExecution is cleared before the filter is added.
        /// </summary>
        public void AddAgentFilter(Guid agentIdentifier)
        {
            LockExecution = false;
            AddFilter(new QueryValueFilter
            {
                Property = "AgentIdentifier",
                Value = agentIdentifier.ToString()
            });
        }

        /// <summary>
        /// Handles only an AgentIdentifier filter with Guid values; any other property or element
        /// type returns without adding anything. In the handled branch TU is Guid, so the as-cast
        /// gives back the same collection.
        /// </summary>
        public override void AddFilter<T, TU>(string property, ICollection<TU> collection)
        {
            if (property == nameof(AgentPoco.AgentIdentifier) && typeof(TU) == typeof(Guid))
                AddFilter<T>(collection as ICollection<Guid>);
        }

        /// <summary>
        /// Chooses the alias to filter on: rootPoco when the query itself is over AgentPoco, else
        /// an alias named agent. QueryOver takes the alias name from the local variable, so agent
        /// stays null and only its name matters. An outer query rooted elsewhere must have joined
        /// AgentPoco under that alias.
        /// </summary>
        private void AddFilter<T>(ICollection<Guid> agentIdentifiers)
        {
            AgentPoco agent = null;
            if (typeof(T) == typeof(AgentPoco))
                AddFilter(() => rootPoco.AgentIdentifier, agentIdentifiers);
            else
                AddFilter(() => agent.AgentIdentifier, agentIdentifiers);
        }

        /// <summary>
        /// Criterion that OSFamily equals Windows on the chosen alias.
        /// GetPatchManagementEnabledProjection uses it as its first test.
        /// </summary>
        private ICriterion GetIsWindowsOS<T>()
        {
            if (typeof(T) == typeof(AgentPoco))
                return Restrictions.Eq(
                    Projections.Property(() => rootPoco.OSFamily),
                    OSFamily.Windows);

            AgentPoco agent = null;
            return Restrictions.Eq(
                Projections.Property(() => agent.OSFamily),
                OSFamily.Windows);
        }

        /// <summary>
        /// Group scoping is delegated to the Groups sub-builder, and the group ids and
        /// hasUnassigned flag are passed through unchanged.
        /// </summary>
        protected override void AddGroupsFilter<T>(IQueryOver<T, T> query, int[] groupsId, bool hasUnassigned)
        {
            (SubBuilders["Groups"] as QueryBuilderGroups).AddScopeFilter(query, groupsId, hasUnassigned);
        }

        /// <summary>
        /// Maps a column name to its projection for query type T. Mapped agent fields come straight
        /// from the alias, and computed columns come from the SQL constants. Patch management
        /// details come from correlated QueryOver subqueries. A name with no case falls back to
        /// extendedProjections and otherwise gives null.
        /// </summary>
        protected override IProjection GetProperty<T>(string projection)
        {
            IProjection res = null;
            switch (projection)
            {
                // MachineName, AgentIdentifier, IpAddress and Removed return the mapped property
                // on the chosen alias with no SQL text.
                case "MachineName":
                    res = GetMachineNameProjection<T>();
                    break;

                case "AgentIdentifier":
                    res = GetAgentIdentifierProjection<T>();
                    break;

                case nameof(SentTasksQuantity):
                    res = GetSentTasksQuantityProjection<T>();
                    break;

                case nameof(ProcessingTasksQuantity):
                    res = GetProcessingTasksQuantityProjection<T>();
                    break;

                case nameof(FailedTasksQuantity):
                    res = GetFailedTasksQuantityProjection<T>();
                    break;

                // Networks gives the number of the agent's networks, not the networks themselves.
                case "Networks":
                    res = GetNetworksProjection<T>();
                    break;

                // WriteFilter and UsbRight take their arguments from agent columns instead of the
                // agent's Id.
                case nameof(WriteFilter):
                    res = GetWriteFilterProjection<T>();
                    break;

                case nameof(LastPulse):
                    res = GetLastPulseProjection<T>();
                    break;
                case nameof(MqttConnected):
                    res = GetMqttConnectedProjection<T>();
                    break;
                // Returns an int from 0 to 3, as built by the IsOnline SQL.
                case "IsOnline":
                    res = GetIsOnlineProjection<T>();
                    break;

                // Gives 1 or 0 from the incident count, typed bool.
                case "IsInIncident":
                    res = GetIsInIncidentProjection<T>();
                    break;

                case nameof(MonitoringRuleAssignedQuantity):
                    res = GetMonitoringRuleAssignedQuantityProjection<T>();
                    break;

                case "IpAddress":
                    res = GetIpAddressProjection<T>();
                    break;

                case nameof(UsbRight):
                    res = GetUsbRightProjection<T>();
                    break;

                // The int conformity percentage, not the ConformityTemplate sub-builder column.
                case "Conformity":
                    res = GetConformityProjection<T>();
                    break;

                case "Removed":
                    res = GetRemovedProjection<T>();
                    break;

                case nameof(RemoteDesktopAvailable):
                    res = GetRemoteDesktopAvailableProjection<T>();
                    break;
                case nameof(SecureShellAvailable):
                    res = GetSecureShellAvailableProjection<T>();
                    break;
                case nameof(TeamViewerAvailable):
                    res = GetTeamViewerAvailableProjection<T>();
                    break;
                case nameof(TeamViewerClientId):
                    res = GetTeamViewerClientIdProjection<T>();
                    break;
                case nameof(VNCInstalled):
                    res = GetVNCInstalledProjection<T>();
                    break;
                case nameof(VNCAvailable):
                    res = GetVNCAvailableProjection<T>();
                    break;
                case nameof(ProViewerInstalled):
                    res = GetProViewerInstalledProjection<T>();
                    break;
                case nameof(ProViewerAvailable):
                    res = GetProViewerAvailableProjection<T>();
                    break;

                //PatchManagement
                case "PatchManagementLastSearchErrorMessageNumber":
                    res = GetPatchManagementLastSearchErrorMessageNumberProjection<T>();
                    break;
                case "PatchManagementLastSearchErrorMessageParams":
                    res = GetPatchManagementLastSearchErrorMessageParamsProjection<T>();
                    break;
                case "PatchManagementLastSearchSucceeded":
                    res = GetPatchManagementLastSearchSucceededProjection<T>();
                    break;
                case "PatchManagementSearchInProgress":
                    res = GetPatchManagementSearchInProgressProjection<T>();
                    break;
                case "PatchManagementLastSearchDate":
                    res = GetPatchManagementLastSearchDateProjection<T>();
                    break;
                case "PatchManagementLastErrorCode":
                    res = GetPatchManagementLastErrorCodeProjection<T>();
                    break;

                // CurrentUser is the only non-patch column with a separate MySQL text,
                // CurrentUserMySql.
                case nameof(CurrentUser):
                    res = GetCurrentUserProjection<T>();
                    break;

                case nameof(CurrentUserInfo):
                    res = GetCurrentUserInfoProjection<T>();
                    break;

                // The patch management columns read wp_pm_agent_info through the SQL constants.
                // Only the five count columns use separate MySql texts.
                case nameof(IsCheckingUpdates):
                    res = GetIsCheckingUpdatesProjection<T>();
                    break;
                case nameof(LastUpdatesCheckDate):
                    res = GetLastUpdatesCheckDateProjection<T>();
                    break;
                case nameof(LastUpdatesCheckStatus):
                    res = GetLastUpdatesCheckStatusProjection<T>();
                    break;
                case nameof(LastUpdatesCheckError):
                    res = GetLastUpdatesCheckErrorProjection<T>();
                    break;
                case nameof(TotalAvailableUpdates):
                    res = GetTotalAvailableUpdatesProjection<T>();
                    break;
                case nameof(AvailableUpdates):
                    res = GetAvailableUpdatesProjection<T>();
                    break;
                case nameof(RecommendedUpdatesAvailable):
                    res = GetRecommendedUpdatesAvailableProjection<T>();
                    break;
                case nameof(OptionalUpdatesAvailable):
                    res = GetOptionalUpdatesAvailableProjection<T>();
                    break;
                case nameof(SoftwareUpdatesAvailable):
                    res = GetSoftwareUpdatesAvailableProjection<T>();
                    break;
                case nameof(DriverUpdatesAvailable):
                    res = GetDriverUpdatesAvailableProjection<T>();
                    break;
                // Returns a PatchManagementStatus chosen by OS, agent version and the Windows
                // Update service flag.
                case "PatchManagementEnabled":
                    res = GetPatchManagementEnabledProjection<T>();
                    break;
                // extendedProjections is read here only; a missing name gives null instead of an
                // exception.
                default:
                    res = extendedProjections.ContainsKey(projection) ? extendedProjections[projection] : null;
                    break;
            }
            return res;
        }

        private IProjection GetRemoteDesktopAvailableProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
            {
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            }
            else
            {
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };
            }

            // Example: on MySQL the template becomes (SELECT remote_services.FeatureAvailable ...
            // WHERE agentIO.Id = ?1 and remote_services.Type = 'RemoteDesktop'), and ?1 is
            // replaced by the agent Id column.
            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(RemoteDesktopAvailable, "?1")})"
                : CreateSqlFunction(
                    "RemoteDesktopAvailable",
                    typeof(bool),
                    string.Format(RemoteDesktopAvailable, "@AgentId"),
                    "@AgentId varchar(max)");

            // Typed bool; an agent with no RemoteDesktop row gets NULL.
            return CreateSqlFunction(
                sqlFunction,
                typeof(bool),
                parameters);
        }

        /// <summary>
        /// Same pattern as GetRemoteDesktopAvailableProjection, reading the SecureShell row's
        /// FeatureAvailable.
        /// </summary>
        private IProjection GetSecureShellAvailableProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
            {
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            }
            else
            {
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };
            }

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(SecureShellAvailable, "?1")})"
                : CreateSqlFunction(
                    "SecureShellAvailable",
                    typeof(bool),
                    string.Format(SecureShellAvailable, "@AgentId"),
                    "@AgentId varchar(max)");

            return CreateSqlFunction(
                sqlFunction,
                typeof(bool),
                parameters);
        }

        /// <summary>
        /// Reads the VNC row's FeatureInstalled; an agent without a VNC row gets NULL.
        /// </summary>
        private IProjection GetVNCInstalledProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
            {
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            }
            else
            {
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };
            }

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(VNCInstalled, "?1")})"
                : CreateSqlFunction(
                    "VNCInstalled",
                    typeof(bool),
                    string.Format(VNCInstalled, "@AgentId"),
                    "@AgentId varchar(max)");

            return CreateSqlFunction(
                sqlFunction,
                typeof(bool),
                parameters);
        }

        /// <summary>
        /// Reads the VNC row's FeatureAvailable. The SQL Server function name passed here is
        /// VncAvailable, spelled differently from the constant.
        /// </summary>
        private IProjection GetVNCAvailableProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
            {
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            }
            else
            {
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };
            }

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(VNCAvailable, "?1")})"
                : CreateSqlFunction(
                    "VncAvailable",
                    typeof(bool),
                    string.Format(VNCAvailable, "@AgentId"),
                    "@AgentId varchar(max)");

            return CreateSqlFunction(
                sqlFunction,
                typeof(bool),
                parameters);
        }

        /// <summary>
        /// ProViewer installed flag. GetProViewerAvailableProjection reads availability with a VNC
        /// fallback instead.
        /// </summary>
        private IProjection GetProViewerInstalledProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
            {
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            }
            else
            {
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };
            }

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(ProViewerInstalled, "?1")})"
                : CreateSqlFunction(
                    "ProViewerInstalled",
                    typeof(bool),
                    string.Format(ProViewerInstalled, "@AgentId"),
                    "@AgentId varchar(max)");

            return CreateSqlFunction(
                sqlFunction,
                typeof(bool),
                parameters);
        }

        /// <summary>
        /// On MySQL the single Id argument fills all three ?1 slots of the fallback query.
        /// </summary>
        private IProjection GetProViewerAvailableProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
            {
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            }
            else
            {
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };
            }

            // It uses the ProViewer-or-VNC fallback query rather than the plain
            // ProViewerAvailable one; on MySQL inline, as the other columns (the stored function
            // reads SQL Server's catalog).
            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(ProViewerAvailableRetroCompatibility, "?1")})"
                : CreateSqlFunction(
                    "ProViewerAvailable",
                    typeof(bool),
                    string.Format(ProViewerAvailableRetroCompatibility, "@AgentId"),
                    "@AgentId varchar(max)");

            return CreateSqlFunction(
                sqlFunction,
                typeof(bool),
                parameters);
        }

        /// <summary>
        /// TeamViewer availability flag; it is NULL when the agent has no TeamViewer row.
        /// </summary>
        private IProjection GetTeamViewerAvailableProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
            {
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            }
            else
            {
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };
            }

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(TeamViewerAvailable, "?1")})"
                : CreateSqlFunction(
                    "TeamViewerAvailable",
                    typeof(bool),
                    string.Format(TeamViewerAvailable, "@AgentId"),
                    "@AgentId varchar(max)");

            return CreateSqlFunction(
                sqlFunction,
                typeof(bool),
                parameters);
        }

        /// <summary>
        /// Returns text rather than a flag, so both the SQL Server function and the projection are
        /// typed string.
        /// </summary>
        private IProjection GetTeamViewerClientIdProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
            {
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            }
            else
            {
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };
            }

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(TeamViewerClientId, "?1")})"
                : CreateSqlFunction(
                    "TeamViewerClientId",
                    typeof(string),
                    string.Format(TeamViewerClientId, "@AgentId"),
                    "@AgentId varchar(max)");

            return CreateSqlFunction(
                sqlFunction,
                typeof(string),
                parameters);
        }

        /// <summary>
        /// Conformity percentage typed int. The SQL gives NULL for an agent with no result rows.
        /// </summary>
        private IProjection GetConformityProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
            {
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            }
            else
            {
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };
            }

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(ConformityResult, "?1")})"
                : CreateSqlFunction(
                    "ConformityResult",
                    typeof(int),
                    string.Format(ConformityResult, "@AgentId"),
                    "@AgentId varchar(max)");

            return CreateSqlFunction(
                sqlFunction,
                typeof(int),
                parameters);
        }

        /// <summary>
        /// Two arguments in fixed order, UsbStorageDisable then UsbStorageReadOnly. They fill ?1
        /// and ?2 on MySQL and match the two tinyint declarations on SQL Server. The MySQL
        /// expression has no {0} slot, so it is used without string.Format.
        /// </summary>
        private IProjection GetUsbRightProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
            {
                parameters = new IProjection[] { Projections.Property(() => rootPoco.UsbStorageDisable), Projections.Property(() => rootPoco.UsbStorageReadOnly) };
            }
            else
            {
                parameters = new IProjection[] { Projections.Property(() => agent.UsbStorageDisable), Projections.Property(() => agent.UsbStorageReadOnly) };
            }

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? GetUsbRightsMySql
                : CreateSqlFunction(
                    "UsbRight",
                    typeof(UsbRight),
                    GetUsbRightsSqlServer,
                    "@UsbStorageDisable tinyint", "@UsbStorageReadOnly tinyint");

            // Typed UsbRight, so the 0, 1 or 2 from the SQL is read as that type.
            return CreateSqlFunction(
                sqlFunction,
                typeof(UsbRight),
                parameters);
        }

        /// <summary>
        /// Direct column read. The lambda parameter x is ignored, and the alias comes from rootPoco
        /// or agent.
        /// </summary>
        private IProjection GetRemovedProjection<T>()
        {
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                return Projections.Property<T>(x => rootPoco.Removed);

            return Projections.Property<T>(x => agent.Removed);
        }

        /// <summary>
        /// Direct column read of IpAddress on the chosen alias.
        /// </summary>
        private IProjection GetIpAddressProjection<T>()
        {
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                return Projections.Property<T>(x => rootPoco.IpAddress);

            return Projections.Property<T>(x => agent.IpAddress);
        }

        /// <summary>
        /// Direct column read of MachineName on the chosen alias.
        /// </summary>
        private IProjection GetMachineNameProjection<T>()
        {
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                return Projections.Property<T>(x => rootPoco.MachineName);

            return Projections.Property<T>(x => agent.MachineName);
        }

        /// <summary>
        /// Direct column read of AgentIdentifier, the same member the Guid filters compare against.
        /// </summary>
        private IProjection GetAgentIdentifierProjection<T>()
        {
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                return Projections.Property<T>(x => rootPoco.AgentIdentifier);

            return Projections.Property<T>(x => agent.AgentIdentifier);
        }

        /// <summary>
        /// Typed int because the SQL gives 0, 1, 2 or 3 rather than a boolean.
        /// </summary>
        private IProjection GetIsOnlineProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(IsOnlineMySql, "?1")})"
                : CreateSqlFunction("IsOnline", typeof(int), string.Format(IsOnlineSqlServer, "@AgentId"), "@AgentId varchar(max)");

            return CreateSqlFunction(sqlFunction, typeof(int), parameters);
        }

        /// <summary>
        /// Typed DateTime; NULL when the agent has no pulse rows.
        /// </summary>
        private IProjection GetLastPulseProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(LastPulse, "?1")})"
                : CreateSqlFunction("LastPulse", typeof(DateTime), string.Format(LastPulse, "@AgentId"), "@AgentId varchar(max)");

            return CreateSqlFunction(sqlFunction, typeof(DateTime), parameters);
        }

        /// <summary>
        /// MQTT flag from the last-pulse row, typed bool; the Entity constraint on T does not
        /// change the body.
        /// </summary>
        private IProjection GetMqttConnectedProjection<T>() where T : Entity
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(MqttConnected, "?1")})"
                : CreateSqlFunction("MqttConnected", typeof(bool), string.Format(MqttConnected, "@AgentId"), "@AgentId varchar(max)");

            return CreateSqlFunction(sqlFunction, typeof(bool), parameters);
        }
        /// <summary>
        /// MySQL uses CurrentUserMySql with JSON_EXTRACT, and SQL Server uses the OPENJSON text.
        /// The SQL Server function is created through the generic CreateSqlFunction&lt;string&gt;
        /// overload instead of passing typeof(string).
        /// </summary>
        private IProjection GetCurrentUserProjection<T>() where T : Entity
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(CurrentUserMySql, "?1")})"
                : this.CreateSqlFunction<string>("CurrentUser", string.Format(CurrentUser, "@AgentId"), "@AgentId varchar(max)");

            return CreateSqlFunction(sqlFunction, typeof(string), parameters);
        }

		/// <summary>
		/// The raw JSON text is projected and declared string for the SQL Server function. It is
		/// then handed to CreateSqlFunctionFor with UserInfo as the target type.
		/// </summary>
		private IProjection GetCurrentUserInfoProjection<T>() where T : Entity
		{
			IProjection[] parameters;
			AgentPoco agent = null;

			if(typeof(T) == typeof(AgentPoco))
				parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
			else
				parameters = new IProjection[] { Projections.Property(() => agent.Id) };

			var sqlFunction = DialectExtensions.IsMySqlDialect
				? $"({string.Format(CurrentUserInfo, "?1")})"
				: this.CreateSqlFunction<string>("CurrentUserInfo", string.Format(CurrentUserInfo, "@AgentId"), "@AgentId varchar(max)");

			return this.CreateSqlFunctionFor<Common.Mqtt.UserInfo>(sqlFunction, parameters);
		}
		/// <summary>
		/// Sent-task count typed int. An agent with no assignments gets 0, because count(*) without
		/// GROUP BY always returns one row.
		/// </summary>
		private IProjection GetSentTasksQuantityProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(SentTasksQuantity, "?1")})"
                : CreateSqlFunction("SentTasksQuantity", typeof(int), string.Format(SentTasksQuantity, "@AgentId"), "@AgentId varchar(max)");

            return CreateSqlFunction(sqlFunction, typeof(int), parameters);
        }

        /// <summary>
        /// Assigned monitoring-rule count; it gives 0 when nothing matches, like the task counts.
        /// </summary>
        private IProjection GetMonitoringRuleAssignedQuantityProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(MonitoringRuleAssignedQuantity, "?1")})"
                : CreateSqlFunction("MonitoringRuleAssignedQuantity", typeof(int), string.Format(MonitoringRuleAssignedQuantity, "@AgentId"), "@AgentId varchar(max)");

            return CreateSqlFunction(sqlFunction, typeof(int), parameters);
        }

        /// <summary>
        /// Processing-task count. A task counts once per matching command row, as the SQL joins
        /// commands.
        /// </summary>
        private IProjection GetProcessingTasksQuantityProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(ProcessingTasksQuantity, "?1")})"
                : CreateSqlFunction("ProcessingTasksQuantity", typeof(int), string.Format(ProcessingTasksQuantity, "@AgentId"), "@AgentId varchar(max)");

            return CreateSqlFunction(sqlFunction, typeof(int), parameters);
        }

        /// <summary>
        /// Failed-task count, a subset of the sent count for the same agent.
        /// </summary>
        private IProjection GetFailedTasksQuantityProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(FailedTasksQuantity, "?1")})"
                : CreateSqlFunction("FailedTasksQuantity", typeof(int), string.Format(FailedTasksQuantity, "@AgentId"), "@AgentId varchar(max)");

            return CreateSqlFunction(sqlFunction, typeof(int), parameters);
        }

        private IProjection GetIsInIncidentProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? IsInIncidentMySql
                : CreateSqlFunction("IsInIncident", typeof(bool), IsInIncidentSqlServer, "@AgentId varchar(max)");

            return CreateSqlFunction(sqlFunction, typeof(bool), parameters);
        }

        /// <summary>
        /// Counts the agent's networks with a QueryOver subquery that joins the Networks collection
        /// and is correlated to the outer agent by Id, so no raw SQL is needed. The join is inner,
        /// so an agent with no networks leaves no rows and gets 0.
        /// </summary>
        private IProjection GetNetworksProjection<T>()
        {
            AgentPoco agent = null;
            NetworkPoco network = null;
            var networksSubquery = QueryOver.Of<AgentPoco>()
                .JoinAlias(x => x.Networks, () => network)
                .Select(Projections.Count(() => network.Id));

            if (typeof(T) == typeof(AgentPoco))
                networksSubquery.Where(x => x.Id == rootPoco.Id);
            else
                networksSubquery.Where(x => x.Id == agent.Id);

            return Projections.SubQuery<AgentPoco>(networksSubquery);
        }

        /// <summary>
        /// Three arguments in the order WriteFiltersAvailable, WriteFilterState, WriteFilterType.
        /// They match ?1 to ?3 and the three SQL Server declarations. Reordering either side
        /// changes which value each test reads.
        /// </summary>
        private IProjection GetWriteFilterProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
            {
                parameters = new IProjection[] { Projections.Property(() => rootPoco.WriteFiltersAvailable), Projections.Property(() => rootPoco.WriteFilterState), Projections.Property(() => rootPoco.WriteFilterType) };
            }
            else
            {
                parameters = new IProjection[] { Projections.Property(() => agent.WriteFiltersAvailable), Projections.Property(() => agent.WriteFilterState), Projections.Property(() => agent.WriteFilterType) };
            }

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? WriteFilterMySql
                : CreateSqlFunction(
                    "WriteFilter",
                    typeof(string),
                    WriteFilterSqlServer,
                    "@WriteFiltersAvailable tinyint",
                    "@WriteFilterState tinyint",
                    "@WriteFilterType varchar(max)");

            return CreateSqlFunction(sqlFunction, typeof(string), parameters);
        }

        /// <summary>
        /// Nullable bool, since an agent without a wp_pm_agent_info row gives NULL.
        /// </summary>
        private IProjection GetIsCheckingUpdatesProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(IsCheckingUpdates, "?1")})"
                : this.CreateSqlFunction<bool?>("IsCheckingUpdates", string.Format(IsCheckingUpdates, "@AgentId"), "@AgentId varchar(max)");

            return this.CreateSqlFunction<bool?>(sqlFunction, parameters);
        }

        /// <summary>
        /// Goes through CreateSqlFunctionAsUtcDateTime instead of the typed overload its neighbours
        /// use; the SQL Server function is declared DateTime?.
        /// </summary>
        private IProjection GetLastUpdatesCheckDateProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(LastUpdatesCheckDate, "?1")})"
                : this.CreateSqlFunction<DateTime?>("LastUpdatesCheckDate", string.Format(LastUpdatesCheckDate, "@AgentId"), "@AgentId varchar(max)");

            return CreateSqlFunctionAsUtcDateTime(sqlFunction, parameters);
        }

        /// <summary>
        /// Typed UpdatesCheckStatus?, so a missing row reads as null.
        /// </summary>
        private IProjection GetLastUpdatesCheckStatusProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(LastUpdatesCheckStatus, "?1")})"
                : this.CreateSqlFunction<UpdatesCheckStatus?>("LastUpdatesCheckStatus", string.Format(LastUpdatesCheckStatus, "@AgentId"), "@AgentId varchar(max)");

            return this.CreateSqlFunction<UpdatesCheckStatus?>(sqlFunction, parameters);
        }

        /// <summary>
        /// Projected as string in SQL, then passed to CreateSqlFunctionFor with UpdateCheckError as
        /// the target type.
        /// </summary>
        private IProjection GetLastUpdatesCheckErrorProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(LastUpdatesCheckError, "?1")})"
                : this.CreateSqlFunction<string>("LastUpdatesCheckError", string.Format(LastUpdatesCheckError, "@AgentId"), "@AgentId varchar(max)");

            return this.CreateSqlFunctionFor<UpdateCheckError>(sqlFunction, parameters);
        }

        /// <summary>
        /// MySQL reads the counters with JSON_EXTRACT through TotalAvailableUpdatesMySql. Both
        /// dialects return -1 when an error is recorded, and the result is typed int?.
        /// </summary>
        private IProjection GetTotalAvailableUpdatesProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(TotalAvailableUpdatesMySql, "?1")})"
                : this.CreateSqlFunction<int?>("TotalAvailableUpdates", string.Format(TotalAvailableUpdates, "@AgentId"), "@AgentId varchar(max)");

            return this.CreateSqlFunction<int?>(sqlFunction, parameters);
        }

        /// <summary>
        /// Raw JSON projected as string, then given to CreateSqlFunctionFor with
        /// AvailableUpdatesDetails as the target type. The same query text serves both dialects.
        /// </summary>
        private IProjection GetAvailableUpdatesProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(AvailableUpdates, "?1")})"
                : this.CreateSqlFunction<string>("AvailableUpdates", string.Format(AvailableUpdates, "@AgentId"), "@AgentId varchar(max)");

            return this.CreateSqlFunctionFor<AvailableUpdatesDetails>(sqlFunction, parameters);
        }

        /// <summary>
        /// Software plus driver recommended counters; NULL if either counter or the JSON is
        /// missing.
        /// </summary>
        private IProjection GetRecommendedUpdatesAvailableProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(RecommendedUpdatesAvailableMySql, "?1")})"
                : this.CreateSqlFunction<int?>("RecommendedUpdatesAvailable", string.Format(RecommendedUpdatesAvailable, "@AgentId"), "@AgentId varchar(max)");

            return this.CreateSqlFunction<int?>(sqlFunction, parameters);
        }

        /// <summary>
        /// Software recommended plus software optional; NULL under the same conditions as the other
        /// partial sums.
        /// </summary>
        private IProjection GetSoftwareUpdatesAvailableProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(SoftwareUpdatesAvailableMySql, "?1")})"
                : this.CreateSqlFunction<int?>("SoftwareUpdatesAvailable", string.Format(SoftwareUpdatesAvailable, "@AgentId"), "@AgentId varchar(max)");

            return this.CreateSqlFunction<int?>(sqlFunction, parameters);
        }

        /// <summary>
        /// Driver recommended plus driver optional; NULL under the same conditions as the other
        /// partial sums.
        /// </summary>
        private IProjection GetDriverUpdatesAvailableProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(DriverUpdatesAvailableMySql, "?1")})"
                : this.CreateSqlFunction<int?>("DriverUpdatesAvailable", string.Format(DriverUpdatesAvailable, "@AgentId"), "@AgentId varchar(max)");

            return this.CreateSqlFunction<int?>(sqlFunction, parameters);
        }

        /// <summary>
        /// Software optional plus driver optional, read from the JSON on SQL Server and with
        /// JSON_EXTRACT on MySQL.
        /// </summary>
        private IProjection GetOptionalUpdatesAvailableProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;

            if (typeof(T) == typeof(AgentPoco))
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            else
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(OptionalUpdatesAvailableMySql, "?1")})"
                : this.CreateSqlFunction<int?>("OptionalUpdatesAvailable", string.Format(OptionalUpdatesAvailable, "@AgentId"), "@AgentId varchar(max)");

            return this.CreateSqlFunction<int?>(sqlFunction, parameters);
        }

        /// <summary>
        /// Derives a PatchManagementStatus through nested conditionals tested in this order. A
        /// non-Windows agent gives IncompatibleAgent, and an agent version below the minimum gives
        /// OutdatedAgent. A NULL WindowsUpdateServiceDisabled gives NeedInventory, a true flag
        /// gives WindowsUpdateServiceDisabled, and anything else gives Available.
        /// </summary>
        private IProjection GetPatchManagementEnabledProjection<T>()
        {
            IProjection[] parameters;
            AgentPoco agent = null;
            ICriterion enabledCriterion;
            // The agent version is compared by its major and minor numbers (the minimum has no
            // other parts), not as a string.
            var windowsPatchManagementMinVersion = Miletia.Dao.Utils.QueryUtils.GetVersionNumber(GlobalManagerData.PatchManagementMinimalVersion);

            if (typeof(T) == typeof(AgentPoco))
            {
                parameters = new IProjection[] { Projections.Property(() => rootPoco.Id) };
                // Restrictions.Ge keeps agents whose version number is at least the minimum, so an
                // agent exactly at the minimum passes.
                enabledCriterion = Restrictions.Ge(Miletia.Dao.Utils.QueryUtils.GetVersionNumberProjection(Projections.Property(() => rootPoco.DeviceAgentVersion)), windowsPatchManagementMinVersion);
            }
            else
            {
                parameters = new IProjection[] { Projections.Property(() => agent.Id) };
                enabledCriterion = Restrictions.Ge(Miletia.Dao.Utils.QueryUtils.GetVersionNumberProjection(Projections.Property(() => agent.DeviceAgentVersion)), windowsPatchManagementMinVersion);
            }

            var sqlFunction = DialectExtensions.IsMySqlDialect
                ? $"({string.Format(WindowsUpdateServiceDisabled, "?1")})"
                : this.CreateSqlFunction<bool?>("WindowsUpdateServiceDisabled", string.Format(WindowsUpdateServiceDisabled, "@AgentId"), "@AgentId varchar(max)");

            // The flag is NULL when the agent has no wp_pm_agent_info row, which is the
            // NeedInventory case.
            var windowsUpdateServiceDisabled = this.CreateSqlFunction<bool?>(sqlFunction, parameters);

            // The NULL test must come before the Eq test. Comparing NULL with true is not true in
            // SQL, so without it an agent with no data would fall through to Available. Example: a
            // Windows agent at the minimum version with the flag false gives Available. An agent
            // on another OS gives IncompatibleAgent whatever its version. The cast types the
            // column as PatchManagementStatus.
            return Projections.Cast(NHibernateUtil.GuessType(typeof(PatchManagementStatus)),
                Projections.Conditional(GetIsWindowsOS<T>(),
                    Projections.Conditional(enabledCriterion,
                        Projections.Conditional(Restrictions.IsNull(windowsUpdateServiceDisabled),
                            Projections.Constant(PatchManagementStatus.NeedInventory),
                            Projections.Conditional(
                                Restrictions.Eq(windowsUpdateServiceDisabled, true),
                                Projections.Constant(PatchManagementStatus.WindowsUpdateServiceDisabled),
                                Projections.Constant(PatchManagementStatus.Available))),
                        Projections.Constant(PatchManagementStatus.OutdatedAgent)),
                    Projections.Constant(PatchManagementStatus.IncompatibleAgent)));
        }

        /// <summary>
        /// Correlated subquery. WindowsUpdateDetailsPoco rows are joined to their agent under
        /// agent2, and the where clause ties agent2 to the outer rootPoco or agent alias, so each
        /// outer row gets its own value. Keeping agent2 distinct from the outer alias is what lets
        /// the comparison link inner and outer rows.
        /// </summary>
        private IProjection GetPatchManagementLastSearchErrorMessageNumberProjection<T>()
        {
            AgentPoco agent = null;
            AgentPoco agent2 = null;
            var detailsSubquery = QueryOver.Of<WindowsUpdateDetailsPoco>()
                .JoinAlias(d => d.Agent, () => agent2)
                .Select(Projections.Property<WindowsUpdateDetailsPoco>(d => d.LastSearchErrorMessageNumber));

            if (typeof(T) == typeof(AgentPoco))
                detailsSubquery.Where(() => rootPoco.Id == agent2.Id);
            else
                detailsSubquery.Where(() => agent.Id == agent2.Id);

            return Projections.SubQuery<WindowsUpdateDetailsPoco>(detailsSubquery);
        }

        /// <summary>
        /// Same correlated form, reading LastSearchErrorMessageParams from the agent's
        /// WindowsUpdateDetailsPoco row.
        /// </summary>
        private IProjection GetPatchManagementLastSearchErrorMessageParamsProjection<T>()
        {
            AgentPoco agent = null;
            AgentPoco agent2 = null;
            var detailsSubquery = QueryOver.Of<WindowsUpdateDetailsPoco>()
                .JoinAlias(d => d.Agent, () => agent2)
                .Select(Projections.Property<WindowsUpdateDetailsPoco>(d => d.LastSearchErrorMessageParams));

            if (typeof(T) == typeof(AgentPoco))
                detailsSubquery.Where(() => rootPoco.Id == agent2.Id);
            else
                detailsSubquery.Where(() => agent.Id == agent2.Id);

            return Projections.SubQuery<WindowsUpdateDetailsPoco>(detailsSubquery);
        }

        /// <summary>
        /// Under the LastSearchSucceeded name, reads LastUpdatesCheckStatus from
        /// PatchManagementAgentInfoPoco rather than WindowsUpdateDetailsPoco.
        /// </summary>
        private IProjection GetPatchManagementLastSearchSucceededProjection<T>()
        {
            AgentPoco agent = null;
            AgentPoco agent2 = null;
            var detailsSubquery = QueryOver.Of<PatchManagementAgentInfoPoco>()
                .JoinAlias(d => d.Agent, () => agent2)
                .Select(Projections.Property<PatchManagementAgentInfoPoco>(d => d.LastUpdatesCheckStatus));

            if (typeof(T) == typeof(AgentPoco))
                detailsSubquery.Where(() => rootPoco.Id == agent2.Id);
            else
                detailsSubquery.Where(() => agent.Id == agent2.Id);

            return Projections.SubQuery<PatchManagementAgentInfoPoco>(detailsSubquery);
        }

        /// <summary>
        /// Reads SearchStatus from the agent's PatchManagementAgentInfoPoco row, correlated the
        /// same way.
        /// </summary>
        private IProjection GetPatchManagementSearchInProgressProjection<T>()
        {
            AgentPoco agent = null;
            AgentPoco agent2 = null;
            var detailsSubquery = QueryOver.Of<PatchManagementAgentInfoPoco>()
                .JoinAlias(d => d.Agent, () => agent2)
                .Select(Projections.Property<PatchManagementAgentInfoPoco>(d => d.SearchStatus));

            if (typeof(T) == typeof(AgentPoco))
                detailsSubquery.Where(() => rootPoco.Id == agent2.Id);
            else
                detailsSubquery.Where(() => agent.Id == agent2.Id);

            return Projections.SubQuery<PatchManagementAgentInfoPoco>(detailsSubquery);
        }

        /// <summary>
        /// Reads LastUpdatesCheckDate through the mapped entity, without going through
        /// CreateSqlFunctionAsUtcDateTime as GetLastUpdatesCheckDateProjection does.
        /// </summary>
        private IProjection GetPatchManagementLastSearchDateProjection<T>()
        {
            AgentPoco agent = null;
            AgentPoco agent2 = null;
            var detailsSubquery = QueryOver.Of<PatchManagementAgentInfoPoco>()
                .JoinAlias(d => d.Agent, () => agent2)
                .Select(Projections.Property<PatchManagementAgentInfoPoco>(d => d.LastUpdatesCheckDate));

            if (typeof(T) == typeof(AgentPoco))
                detailsSubquery.Where(() => rootPoco.Id == agent2.Id);
            else
                detailsSubquery.Where(() => agent.Id == agent2.Id);

            return Projections.SubQuery<PatchManagementAgentInfoPoco>(detailsSubquery);
        }

        /// <summary>
        /// Reads AutomaticUpdatesLastErrorCode from the agent's WindowsUpdateDetailsPoco row; an
        /// agent without such a row gets NULL.
        /// </summary>
        private IProjection GetPatchManagementLastErrorCodeProjection<T>()
        {
            AgentPoco agent = null;
            AgentPoco agent2 = null;
            var detailsSubquery = QueryOver.Of<WindowsUpdateDetailsPoco>()
                .JoinAlias(d => d.Agent, () => agent2)
                .Select(Projections.Property<WindowsUpdateDetailsPoco>(d => d.AutomaticUpdatesLastErrorCode));

            if (typeof(T) == typeof(AgentPoco))
                detailsSubquery.Where(() => rootPoco.Id == agent2.Id);
            else
                detailsSubquery.Where(() => agent.Id == agent2.Id);

            return Projections.SubQuery<WindowsUpdateDetailsPoco>(detailsSubquery);
        }

        /// <summary>
        /// Adds the left join that a nested column needs, for four alias names. Any other alias
        /// adds nothing here, and forceJoin is not consulted.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
            switch (alias)
            {
                case "Inventory":
                    JoinInventory(query);
                    break;
                case "DisplayCurrent":
                    JoinDisplayCurrent(query);
                    break;
                case "DeviceSecurity":
                    JoinDeviceSecurity(query);
                    break;
                case "DeviceHealth":
                    JoinDeviceHealth(query);
                    break;
            }
        }

        /// <summary>
        /// Left outer join, so agents with no DeviceHealth record stay in the result with NULL
        /// values. QueryOver names the alias after the local variable, so the join alias is the
        /// string DeviceHealth.
        /// </summary>
        private void JoinDeviceHealth<T>(IQueryOver<T, T> query) where T : Entity
        {
            AgentPoco agent = null;
            DeviceHealthPoco DeviceHealth = null;

            if (typeof(T) == typeof(AgentPoco))
                query.JoinAlias(() => rootPoco.DeviceHealth, () => DeviceHealth, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => agent.DeviceHealth, () => DeviceHealth, JoinType.LeftOuterJoin);
        }

        /// <summary>
        /// Left outer join under the alias DeviceSecurity, taken from the local variable's name;
        /// agents without a record are kept.
        /// </summary>
        private void JoinDeviceSecurity<T>(IQueryOver<T, T> query) where T : Entity
        {
            AgentPoco agent = null;
            DeviceSecurityPoco DeviceSecurity = null;

            if (typeof(T) == typeof(AgentPoco))
                query.JoinAlias(() => rootPoco.DeviceSecurity, () => DeviceSecurity, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => agent.DeviceSecurity, () => DeviceSecurity, JoinType.LeftOuterJoin);
        }

        /// <summary>
        /// Left outer join under the alias inventory, taken from the local variable's name, so
        /// agents without an inventory still appear.
        /// </summary>
        private void JoinInventory<T>(IQueryOver<T, T> query) where T : Entity
        {
            AgentPoco agent = null;
            InventoryPoco inventory = null;

            if (typeof(T) == typeof(AgentPoco))
                query.JoinAlias(() => rootPoco.Inventory, () => inventory, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => agent.Inventory, () => inventory, JoinType.LeftOuterJoin);
        }

        /// <summary>
        /// Left outer join under the alias display, taken from the local variable's name; agents
        /// with no current display are kept with NULL values.
        /// </summary>
        private void JoinDisplayCurrent<T>(IQueryOver<T, T> query) where T : Entity
        {
            AgentPoco agent = null;
            DisplayPoco display = null;

            if (typeof(T) == typeof(AgentPoco))
                query.JoinAlias(() => rootPoco.DisplayCurrent, () => display, JoinType.LeftOuterJoin);
            else
                query.JoinAlias(() => agent.DisplayCurrent, () => display, JoinType.LeftOuterJoin);
        }
    }
}
