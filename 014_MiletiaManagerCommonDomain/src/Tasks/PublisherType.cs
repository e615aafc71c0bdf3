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
        Miletia = Manager,
        // Names of the scheduling engine (071) and its callers: a policy is an automatic policy,
        // the VNC engine (074) publishes as the VNC installer, the monitoring extension (054)
        // publishes as a monitoring rule and hidden client tasks as the user.
        Policy = AutomaticPolicy,
        Vnc = VncInstaller,
        ControlSystem = MonitoringRule,
        Client = User,
        GroupJob = 7,
        RecipeScheduling = 8
    }
}
