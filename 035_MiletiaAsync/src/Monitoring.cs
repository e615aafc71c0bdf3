using Miletia.Async.EventArgs;
using Miletia.Common.Logging;
using Miletia.Dao;
using Miletia.Dao.Filter;
using Miletia.Dao.Repository.Settings.Monitoring;
using Miletia.Manager.Schedulers;
using Miletia.Manager.Schedulers.Tasks;
using Miletia.Manager.Settings;

namespace Miletia.Async
{
    /// <summary>
    /// Two separate subscriptions follow the monitoring alert counter and the on/off monitoring
    /// state, each with its own event type.
    /// </summary>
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
