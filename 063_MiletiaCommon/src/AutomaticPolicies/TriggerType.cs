namespace Miletia.Common.AutomaticPolicies
{
   /// <summary>
    /// Automatic Policies - List of available triggers
    /// </summary>
    public enum TriggerType
    {
        /// <summary>
        /// Numbers are stored, not declaration order: task values 19 to 24 were placed after 4.
        /// </summary>
        IncidentOpened = 0,
        IncidentClosed = 1,
        TaskPublished = 2,
        TaskSucceeded = 3,
        TaskFailed = 4,
        TaskFailedInProgress = 19,
        TaskObsolete = 20,
        TaskUnpersisted = 21,
        TaskUnpersistedFailed = 22,
        TaskStopped = 23,
        TaskResume = 24,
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
        /// New triggers take the next free number, not the position in the list.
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
        /// Kept far from the other values so it never clashes with them.
        /// </summary>
        Welcome = 100
    }

}
