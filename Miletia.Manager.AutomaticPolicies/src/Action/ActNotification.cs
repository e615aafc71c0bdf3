/*
 * Keeps an old notification action only so its settings can be carried over: RunAction makes no
 * command, and Update moves its notification type and mail groups into a SendNotificationAction.
 */
using System;

using Miletia.Dao;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.AutomaticPolicies.Action
{
    [Serializable]
    [Obsolete("", true)]
    public class ActNotification : IActionSettings, IUpdatableAction
    {
        public NotificationType NotificationType { get; set; }

        public String[] MailGroupsId { get; set; }

        public CommandPoco RunAction(RecipePoco recipe, ITriggerData triggerData, DaoTransaction transaction)
        {
            return null;
        }

        public IUpdatedAction Update()
        {
            return new SendNotificationAction { MailGroupsId = MailGroupsId, NotificationType = NotificationType };
        }
    }
}
