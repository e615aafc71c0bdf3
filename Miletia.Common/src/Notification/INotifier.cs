/*
 * The notifier that tray observers reach. It reports whether a client is active and whether it is
 * alive, sends messages, executes tray commands, passes on agent configuration, and subscribes or
 * unsubscribes clients either as observer objects or by GUID.
 */
using System;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Models;

namespace Miletia.Common.Notification
{
    /// <summary>
    /// Define Notifier interface exposed to the tray observers
    /// </summary>
    public interface INotifier
    {
        bool HasActiveClient();
        NotificationResponse SendMessage(NotificationMessage message);
        CommandResponse ExecuteCommand(ICommandTray<IModelCommand> command);
        void SetConfiguration(AgentInfo info, IAgentConfiguration configuration);
        void Subscribe(INotificationObserver client);
        void UnSubscribe(INotificationObserver client);
        void Subscribe(Guid client);
        void UnSubscribe(Guid client);
        bool IsAlive();
    }
}
