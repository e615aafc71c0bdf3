namespace Miletia.Manager.Common.Domain.Tasks
{
    /// <summary>
    /// Unknown is zero, so an unset publisher reads as Unknown.
    /// </summary>
    public enum PublisherType
    {
        Unknown = 0,
        User = 1,
        AutomaticPolicy = 2,
        MonitoringRule = 3,
        RecurrentTask = 4,
        Manager = 5,
        VncInstaller = 6,
        // Incidents of maintenance (monitoring) rules publish their tasks as the rule.
        MaintenanceRules = MonitoringRule,
        // Names of the notification engine (028): a recipe is an automatic policy, the product
        // itself publishes as the manager.
        Recipe = AutomaticPolicy,
        Recurrent = RecurrentTask,
        Miletia = Manager
    }
}
