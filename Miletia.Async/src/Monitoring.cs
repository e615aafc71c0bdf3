/*
 * Declares two non-generic delayed subscriptions for monitoring. One is bound to the alert-counter
 * event type and the other to monitoring on/off events, and neither adds state beyond its type.
 */
using Miletia.Async.EventArgs;
using Miletia.Common.Logging;
using Miletia.Dao;

namespace Miletia.Async
{
    internal class MonitoringSubscription : DelayedSubscription
    {
        public MonitoringSubscription()
            : base(AsyncEventType.MonitoringAlertCounter)
        {
        }
    }

    internal class OnOffMonitoringSubscription : DelayedSubscription
    {
        public OnOffMonitoringSubscription()
            : base(AsyncEventType.MonitoringOnOff)
        {
        }
    }
}
