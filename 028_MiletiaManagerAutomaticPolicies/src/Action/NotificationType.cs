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
        GLPI
    }
}
