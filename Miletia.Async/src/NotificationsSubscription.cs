/*
 * Instant subscription with a NotificationsEventArgs payload; its constructor registers it under
 * AsyncEventType.NotificationCenter.
 */
using Newtonsoft.Json.Linq;
using Miletia.Async.EventArgs;

namespace Miletia.Async
{
    /// <summary>
    /// Notifications - subscription class
    /// </summary>
    internal class NotificationsSubscription : InstantSubscription<NotificationsEventArgs>
    {
        public NotificationsSubscription()
            : base(AsyncEventType.NotificationCenter)
        {
        }
    }
}
