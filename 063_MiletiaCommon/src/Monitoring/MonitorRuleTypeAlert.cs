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
        /// Security type
        /// </summary>
        Security = 3,
        /// <summary>
        /// Health type
        /// </summary>
        Health
    }
}
