namespace Miletia.Common.Monitoring
{
    /// <summary>
    /// Monitor Rule - Define the alert type of the monitoring rule
    /// </summary>
    public enum MonitorRuleTypeAlert
    {
        /// <summary>
        /// Alert type
        /// </summary>
        Alert,
        /// <summary>
        /// Performance type
        /// </summary>
        Performance,
        /// <summary>
        /// Monitoring type
        /// </summary>
        Monitoring = 2,
        /// <summary>
        /// Security type
        /// </summary>
        Security = 3,
        /// <summary>
        /// Health type
        /// </summary>
        Health,

        // Types the list above lacks, numbered after Health.
        Disk = 6,
        Service = 7,
        OFFLINE = 8,
        Local = 9,
        Remove = 10,
        NonConformityAlert = 11,
        PluginCommand = 12,
        PluginScript = 13,
        Basic = 14,
        BasicMinMax = 15,
        MinMax = 16,
        // Rules on application events; the web manager's device lists leave them out.
        AppEvent = 17,

        // Names the manager uses for the types above; same values. The Library stores its rules
        // as Incident: an agent's alert on one opens an incident, as for Alert.
        ALERT = Alert,
        Incident = Alert,
        Perf = Performance,
        SecurityFailure = Security,
        HealthFailure = Health
    }
}
