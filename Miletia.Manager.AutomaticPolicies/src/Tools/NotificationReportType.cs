/*
 * Names six notification report kinds, from Device through Library.
 */
namespace Miletia.Manager.AutomaticPolicies.Tools
{
    public enum NotificationReportType
    {
        Device,
        Task,
        Incident,
        MonitoringRule,
        AutomaticPolicy,
        Library
    }
}
