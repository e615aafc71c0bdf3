/*
 * Enumerates the events that can fire an automatic policy, with one number per event and many
 * alias names mapped onto those numbers. The core events take 0 to 26 and are grouped by subject
 * rather than by value. Welcome takes 100, and further events follow from 29 to 113. Every alias
 * resolves to one of these numbers, so two names that share a number compare equal once parsed.
 */
namespace Miletia.Common.AutomaticPolicies
{
   /// <summary>
    /// Automatic Policies - List of available triggers
    /// </summary>
    public enum TriggerType
    {
        /// <summary>
        /// The incident triggers take 0 and 1; the monitoring-rule opened and closed aliases
        /// further down resolve to these two values.
        /// </summary>
        IncidentOpened = 0,
        IncidentClosed = 1,
        TaskPublished = 2,
        TaskSucceeded = 3,
        TaskFailed = 4,
        /// <summary>
        /// These task triggers take 19 to 24, so declaration order does not follow numeric order.
        /// Each number must stay as it is, because stored values have to keep naming the same
        /// trigger.
        /// </summary>
        TaskFailedInProgress = 19,
        TaskObsolete = 20,
        TaskUnpersisted = 21,
        TaskUnpersistedFailed = 22,
        TaskStopped = 23,
        TaskResume = 24,
        /// <summary>
        /// The agent triggers take 5 to 10, between the task numbers 4 and 19.
        /// </summary>
        AgentInGroup = 5,
        AgentChanged = 6,
        AgentHello = 7,
        AgentEnrolled = 8,
        AgentDiscovered = 9,
        AgentUnenrolled = 10,
        TemplateCreated = 11,
        TemplateChanged = 12,
        MonitoringRuleCreated = 13,
        MonitoringRuleChanged = 14,
        AutomaticPolicyCreated = 15,
        AutomaticPolicyChanged = 16,
        AutomaticPolicyExecuted = 17,
        FileUploaded = 18,
        /// <summary>
        /// OnlineOfflineChange (25) and InventoryRefreshed (26) are the highest core numbers; the
        /// later block starts at 29.
        /// </summary>
        OnlineOfflineChange = 25,
        InventoryRefreshed = 26,

        /// <summary>
        /// Older names, read when converting the obsolete notifications; same stored numbers.
        /// </summary>
        OnLoginGroup = AgentInGroup,
        ChangeInGroup = AgentChanged,
        OnHello = AgentHello,
        DeviceEnrollment = AgentEnrolled,

        /// <summary>
        /// Welcome stands apart at 100; the later block skips that value, going from
        /// deviceCollect_InGroup at 99 to deviceCollect_LabelModification at 101.
        /// </summary>
        Welcome = 100,

        // Names the policy engine, notifications, publishers and pages use for the triggers
        // above; same values.
        AGENT_ENROLLED = AgentEnrolled,
        /// <summary>
        /// Because aliases share values, Enum.ToString or Enum.GetName on such a value may return
        /// any of its names, so compare triggers by value and not by text.
        /// </summary>
        AGENT_HELLO = AgentHello,
        Change = AgentChanged,
        Enroll = AgentEnrolled,
        Enrolled = AgentEnrolled,
        Group = AgentInGroup,
        Hello = AgentHello,
        IncidentOpen = IncidentOpened,
        TASK_IN_FAILURE = TaskFailed,
        TASK_IN_PROGRESS_WITH_FAILED = TaskFailedInProgress,
        TASK_IN_SUCCESS = TaskSucceeded,
        TASK_OBSOLETE = TaskObsolete,
        TASK_STOPPED = TaskStopped,
        TASK_UNPERSISTED = TaskUnpersisted,
        TASK_UNPERSISTED_FAILED = TaskUnpersistedFailed,
        TaskFailedTrigger = TaskFailed,
        TaskFailedWithAgentPersistedTrigger = TaskFailedInProgress,
        TaskFailedWithAgentUnpersistedTrigger = TaskUnpersistedFailed,
        TaskInProgressWithFailed = TaskFailedInProgress,
        TaskObsoleteTrigger = TaskObsolete,
        TaskPausedTrigger = TaskStopped,
        TaskPublishedTrigger = TaskPublished,
        TaskResumedTrigger = TaskResume,
        TaskSucceededTrigger = TaskSucceeded,
        TaskUnpersistedTrigger = TaskUnpersisted,
        TriggerDeviceAgentInGroup = AgentInGroup,
        TriggerDeviceEnrollment = AgentEnrolled,
        TriggerDeviceInventory = AgentChanged,
        TriggerDeviceStart = AgentHello,

        // Names the automatic-policy actions, the task publishers (Miletia.Manager, the scheduling
        // engine, the web manager) and the web manager's monitoring rule pages use for the triggers
        // the code fires; same values. GROUP is the scope case of the AgentChanged data (the
        // automatic policies' IsInScope), INVENTORY_AVAILABLE the refreshed inventory; a rule's own
        // GLPI and mail recipes (the web manager's Library) answer the opened and closed incident.
        CreatesObject = AgentDiscovered,
        /// <summary>
        /// GROUP equals AgentChanged (6), so a check against AgentChanged is also true for a value
        /// parsed from GROUP.
        /// </summary>
        GROUP = AgentChanged,
        INVENTORY_AVAILABLE = InventoryRefreshed,
        MonitoringRuleError = IncidentOpened,
        MonitoringRuleWarning = IncidentClosed,
        ONTASK_CANCELED = TaskStopped,
        ONTASK_COMPLETED = TaskSucceeded,
        /// <summary>
        /// OnFailedTask resolves to TaskUnpersistedFailed (22), while TaskWithFailure below
        /// resolves to TaskFailed (4).
        /// </summary>
        OnFailedTask = TaskUnpersistedFailed,
        OnMonitoringRuleClosed = IncidentClosed,
        OnMonitoringRuleOpened = IncidentOpened,
        OnOffChanged = OnlineOfflineChange,
        OnOffIncident = OnlineOfflineChange,
        OnSuccessTask = TaskSucceeded,
        OnTaskMarkAsObsolete = TaskObsolete,
        OnTaskMarkAsPublish = TaskPublished,
        OneAgentCorrelatedIncidentOpened = IncidentOpened,
        OneAgentRunningAlerted = IncidentOpened,
        TASK_READY_TO_RETRY = TaskResume,
        TaskAborted = TaskStopped,
        TaskCommandDone = TaskObsolete,
        TaskCommandWithFailure = TaskFailedInProgress,
        TaskCompleted = TaskSucceeded,
        TaskDone = TaskSucceeded,
        TaskRestart = TaskResume,
        TaskWithFailure = TaskFailed,
        AgentInventoryChanged = AgentChanged,
        AgentOnStart = AgentHello,

        // Triggers the list above lacks, numbered after InventoryRefreshed.
        ByConformity = 29,
        /// <summary>
        /// Numbers in this block are explicit and leave gaps, for example 32, 43 to 44 and 50 to
        /// 61. A new member must take an unused number unless it is meant as an alias.
        /// </summary>
        CREATE_COMMAND = 30,
        Conformity = 31,
        DeviceDisabled = 33,
        DeviceDiscovered = 34,
        DeviceFileUploaded = 35,
        DeviceTemplateCreated = 36,
        DeviceTemplateModified = 37,
        EnrollFailed = 38,
        ErrorWhileEnrolling = 39,
        FTPTEST = 40,
        FileAdded = 41,
        GO_COMMAND = 42,
        InstallationAgentDiscoverNew = 45,
        MonitoringAlertRaised = 46,
        NATIVGOOGLE = 49,
        PasswordChanged = 62,
        Pulse = 63,
        REMOVE_ENABLE_MAIL = 64,
        RUN_SCENARIO = 65,
        RecipeCreated = 66,
        RecipeModified = 67,
        /// <summary>
        /// RuleTriggerClosed and RuleTriggerOpened are aliases that chain through the
        /// monitoring-rule names to IncidentClosed (1) and IncidentOpened (0), so the numbers 68
        /// and 71 stay unused.
        /// </summary>
        RuleTriggerClosed = OnMonitoringRuleClosed,
        RuleTriggerCreated = 69,
        RuleTriggerModified = 70,
        RuleTriggerOpened = OnMonitoringRuleOpened,
        SPEEDTEST = 72,
        Schedule = 73,
        Scheduled = 74,
        TRACEROUTE = 76,
        TTL = 77,
        TaskCompletedLocked = 82,
        TaskFailedWithRestart = 84,
        TaskFailedWithoutHistory = 85,
        TaskPublishedWithoutRight = 86,
        TaskStateChange = 88,
        TaskTemplateCreated = 89,
        TaskTemplateModified = 90,
        UPHTTP = 92,
        /// <summary>
        /// Undefined is 93, not 0; a default TriggerType value is IncidentOpened.
        /// </summary>
        Undefined = 93,
        automaticRecipe = 94,
        automaticRecipeResult = 95,
        automaticRecipeStarted = 96,
        deviceCollect_Detect = 97,
        deviceCollect_GroupModification = 98,
        deviceCollect_InGroup = 99,
        deviceCollect_LabelModification = 101,
        deviceCollect_Retrieve = 102,
        deviceCollect_SoftwaresInstall = 103,
        deviceCollect_SoftwaresUninstall = 104,
        deviceCollect_TaskDownload = 105,
        deviceCollect_TaskModification = 106,
        deviceCollect_TaskResult = 107,
        deviceCollect_TaskResultPending = 108,
        deviceCollect_TaskUpdate = 109,
        monitoringIncidentClose = 110,
        monitoringIncidentOpen = 111,
        monitoringRuleAction = 112,
        /// <summary>
        /// monitoringRuleMonitor, at 113, is the highest number declared here.
        /// </summary>
        monitoringRuleMonitor = 113
    }

}
