/*
 * A tray-side observer that extends IExecutor. It reports whether it is active, its channel, its
 * user and the session lock state, answers notification messages with a NotificationResponse, and
 * takes agent configuration.
 */
using Miletia.Common.Agent;
using Miletia.Common.Plugin;

namespace Miletia.Common.Notification
{
    /// <summary>
    /// Define NotificationObserver interface used on AgentTray
    /// </summary>
    public interface INotificationObserver : IExecutor
    {
        bool IsActive { get; }

        string ObserverChannel { get; }

        string Username { get; }

        bool SessionLock { get; }
        NotificationResponse ReceiveMessage(NotificationMessage message);
        void SetConfiguration(AgentInfo agentInfo, IAgentConfiguration agentConfiguration);
    }
}
