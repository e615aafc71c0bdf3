namespace Miletia.Common.AutomaticPolicies
{
    /// <summary>
    /// Automatic Policies - Define block where we have to reload
    /// </summary>
    public enum TargetType
    {
        /// <summary>
        /// Numbers are stored; keep existing ones unchanged.
        /// </summary>
        Internal = 0,
        Incident = 1,
        Task = 2,
        Agent = 3,
        Template = 4,
        MonitoringRule = 5,
        AutomaticPolicy = 6,
        File = 7,
        SystInfoReport = 8,

        // Names the notification engine uses for the targets above; same values.
        IncidentManagement = Incident,
        TaskTemplate = Template,
        FileManager = File,
        Recipe = AutomaticPolicy
    }
}
