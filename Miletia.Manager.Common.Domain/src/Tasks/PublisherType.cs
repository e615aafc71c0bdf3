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
        // Names of the notification engine (Miletia.Manager.AutomaticPolicies): a recipe is an automatic policy, the product
        // itself publishes as the manager.
        Recipe = AutomaticPolicy,
        Recurrent = RecurrentTask,
        Miletia = Manager,
        // Names of the scheduling engine (Miletia.SchedulingEngine) and its callers: a policy is an automatic policy,
        // the VNC engine (Miletia.VncSecureEngine) publishes as the VNC installer, the monitoring extension (Miletia.Manager.Monitoring)
        // publishes as a monitoring rule and hidden client tasks as the user.
        Policy = AutomaticPolicy,
        Vnc = VncInstaller,
        ControlSystem = MonitoringRule,
        Client = User,
        // Names of the task engine (Miletia.Manager): monitoring tasks publish as the rule, its own
        // internal tasks as the manager.
        Monitoring = MonitoringRule,
        Internal = Manager,
        GroupJob = 7,
        RecipeScheduling = 8,
        // Tasks the dispatcher (Miletia.Manager.Dispatcher) publishes on the server's own device.
        ActiveDirectory = 11,
        // Names of the web manager (Miletia.Web.Manager): the library's upper-case names, the agent uninstall
        // published by the product itself, and tasks a user publishes from the web application.
        AUTOMATIC_POLICY = AutomaticPolicy,
        MONITORING_RULE = MonitoringRule,
        CONFIGURATION_TASK_RECURRENT = RecurrentTask,
        USER = User,
        Uninstall = Manager,
        WebApplication = User,
        // Names of the web manager's task history (Miletia.Web.Manager): a scenario is an automatic policy, no
        // publisher is unknown; tasks of the web interface itself and of the manual trigger of
        // assets have their own numbers.
        Scenario = AutomaticPolicy,
        NotSet = Unknown,
        Webui = 9,
        ManualTriggerAssets = 10,
        // Names of the web manager's core (Miletia.Web.Manager): what the product decides itself (a recurrent task
        // made obsolete) and the handler's test publications from a web action.
        System = Manager,
        WebAction = User
    }
}
