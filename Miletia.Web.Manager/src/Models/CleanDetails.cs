using System;

namespace Miletia.Web.Manager.Models
{
    /// <summary>
    /// What one run of the database cleaner did, step by step; a step left null did not run.
    /// </summary>
    public class CleanDetails
    {
        public CleanNotificationDetails Notifications { get; set; }
        public CleanPerformanceRuleDetails PerformanceRules { get; set; }
        public CleanMonitoringRulesDetails DeletedRules { get; set; }
        public CleanAckedAlertsDetails AckedAlerts { get; set; }
        public CleanMonitoringRulesDetails HighLevelRules { get; set; }
        public CleanMonitoringRulesDetails MediumLevelRules { get; set; }
        public CleanMonitoringRulesDetails LowLevelRules { get; set; }
        public CleanTasksDetails HiddenTasks { get; set; }
        public CleanTasksDetails AckedTasks { get; set; }
        public CleanTasksDetails EndedTasks { get; set; }
        public CleanTasksDetails NotPersistedTasks { get; set; }
        public CleanTasksDetails FailedTasks { get; set; }
        public CleanTasksDetails PartialFailedTasks { get; set; }
        public CleanTasksDetails StoppedTasks { get; set; }
        public CleanTasksDetails ObsoleteTasks { get; set; }
        public DateTime NextCleanTime { get; set; }
    }

    /// <summary>
    /// Outcome of one cleaning step.
    /// </summary>
    public abstract class CleanStepDetails
    {
        public bool DeleteSuccess { get; set; }
        public bool NoWork { get; set; }
        public TimeSpan ElapsedTime { get; set; }
    }

    public class CleanNotificationDetails : CleanStepDetails
    {
        public long NotificationEntriesDeleted { get; set; }
        public long UserNotificationEntriesDeleted { get; set; }
    }

    public class CleanAckedAlertsDetails : CleanStepDetails
    {
        public long AlertResultEntriesDeleted { get; set; }
        public long AlertEntriesDeleted { get; set; }
        public long IncidentEntriesDeleted { get; set; }
    }

    public class CleanMonitoringRulesDetails : CleanAckedAlertsDetails
    {
        public long ConditionTriggerEntriesDeleted { get; set; }
        public long MonitoringRuleAssignedEntriesDeleted { get; set; }
        public long RuleGroupsGrantedEntriesDeleted { get; set; }
        public long MonitoringRuleEntriesDeleted { get; set; }
    }

    public class CleanPerformanceRuleDetails : CleanMonitoringRulesDetails
    {
    }

    public class CleanTasksDetails : CleanStepDetails
    {
        public long FileEntriesUpdated { get; set; }
        public long CommandEntriesDeleted { get; set; }
        public long TaskEntriesDeleted { get; set; }
    }
}
