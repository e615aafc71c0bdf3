using System;

namespace Miletia.Manager.AutomaticPolicies.Action
{
    /// <summary>
    /// Stored values follow declaration order, so new members belong at the end.
    /// </summary>
    public enum NotificationType
    {
        Mail,
        ManagerNotification,
        SMS,
        GLPI,
        // The on/off incident notification (Miletia.MonitoringEngine) is sent as a mail.
        OnOff = Mail,
        // The web manager's upgrade (Miletia.Web.Manager) names the console notification about an agent so.
        AGENT = ManagerNotification
    }
}
