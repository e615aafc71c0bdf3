/*
 * Keeps one process-wide registry of client subscriptions and of connected SignalR hub contexts,
 * and pushes server-side change events out to the matching subscriptions. Clients register through
 * Subscribe, which validates entity subscriptions and skips duplicates. The Refresh and Notify
 * methods then pick subscriptions by concrete type, narrow them by session, device or group, build
 * an event-args object and call Notify on each one. Hub connections tracked in _targets feed a
 * fifteen-minute timer that disposes subscriptions whose session no longer has a connected
 * context. Both lists are guarded by locking on the list itself, and reads hand out snapshot
 * arrays, so the notification loops run outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using Miletia.Async.EventArgs;
using Miletia.Common.Logging;
using Miletia.Common.Mqtt;
using Miletia.Dao;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Utils;
using SignalR.Hubs;

namespace Miletia.Async
{
    /// <summary>
    /// Singleton: the private constructor is reached only through the Lazy behind Instance, so the
    /// configuration is read and the cleanup timer started on first access.
    /// </summary>
    public class AsyncRequestEngine : IDisposable
    {
        #region Data

        /// <summary>
        /// Constants for defauts values
        /// </summary>
        private const int DEFAULT_SLEEP_TIME= 10000; // 10 sec

        /// <summary>
        /// logger
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Session Manager
        /// </summary>
        private readonly SessionManager _sessionManager = SessionManager.Instance;

        #endregion


        #region Private members

        /// <summary>
        /// connected clients
        /// </summary>
        private readonly IList<HubCallerContext> _targets;

        /// <summary>
        /// List of subscriptions
        /// </summary>
        private readonly IList<IAsyncSubscription> _subscriptions;

        /// <summary>
        /// Periodic timer that runs CleanSubscriptions. Keeping it in a field keeps it reachable,
        /// and Dispose stops it through this field.
        /// </summary>
        private readonly Timer _subscriptionsCleaner;

        /// <summary>
        /// Length of the window delayed subscriptions wait between two notifications. It is fixed
        /// once the engine is constructed.
        /// </summary>
        private readonly TimeSpan _asyncSleepTime;

        #endregion

        #region Ctor

        /// <summary>
        /// Lazy built from a factory uses its default thread-safe mode, so concurrent first calls
        /// to Instance create only one engine.
        /// </summary>
        private static readonly Lazy<AsyncRequestEngine> lazy = new Lazy<AsyncRequestEngine>(() => new AsyncRequestEngine());

        public static AsyncRequestEngine Instance => lazy.Value;

        private AsyncRequestEngine()
        {
            _logger = Logger.GetLogger(this, "AsyncRequestEngine");

            // Async sleep time (time to delay notifications)
            int process;
            // Example: AsyncSleepTime=30000 gives 30 s, while 5000, 10000, a non-numeric value or
            // a missing key all give the 10 s default.
            var timeset = int.TryParse(ConfigurationManager.AppSettings["AsyncSleepTime"], out process);
            var setting = timeset && (process > DEFAULT_SLEEP_TIME) ? process : DEFAULT_SLEEP_TIME;
            _asyncSleepTime = TimeSpan.FromMilliseconds(setting);

            _logger.LogDebug("AsyncRequestEngine", "AsyncRequestEngine started");
            _logger.LogInfo("AsyncRequestEngine", $"Async Sleep time : {_asyncSleepTime.TotalSeconds}s");

            _targets = new List<HubCallerContext>();
            _subscriptions = new List<IAsyncSubscription>();

            var duration = TimeSpan.FromMinutes(15);

            // First run comes 15 minutes after construction and then every 15 minutes on a
            // thread-pool thread, which is why CleanSubscriptions takes both locks.
            _subscriptionsCleaner = new Timer(state => CleanSubscriptions(), null, duration, duration);
        }

        /// <summary>
        /// Explicit implementation, so callers must cast to IDisposable. It only stops the cleanup
        /// timer and leaves registered subscriptions in place.
        /// </summary>
        void IDisposable.Dispose()
        {
            _subscriptionsCleaner?.Dispose();
        }

        /// <summary>
        /// Disposes every subscription whose SessionId matches no connected hub context. The two
        /// locks are taken one after the other and never nested.
        /// </summary>
        private void CleanSubscriptions()
        {
            // This is materialised under the _targets lock, so the loop below works on a stable
            // snapshot of the connected sessions.
            string[] sessionIds;
            lock (_targets)
            {
                sessionIds = _targets.Select(x => Utils.GetSessionId(x)).ToArray();
            }

            lock (_subscriptions)
            {
                // Example: contexts exist for sessions A and B, and subscriptions exist for A and
                // C; only the C subscription is removed and disposed.
                var expired = _subscriptions.Where(x => !sessionIds.Contains(x.SessionId)).ToArray();
                if (!expired.Any())
                {
                    return;
                }

                _logger.LogInfo("CleanSubscriptions", $"Removing {expired.Length} subscriptions from the subscriptions list");
                foreach (var subscription in expired)
                {
                    _logger.LogDebug("CleanSubscriptions", $"Removing {subscription} from the subscriptions list");
                    _subscriptions.Remove(subscription);

                    // Stops the throttle timer of delayed subscriptions; for other subscription
                    // types the base Dispose does nothing.
                    subscription.Dispose();
                }
            }
        }

        #endregion

        #region Public members

        /// <summary>
        /// Get the delay before notifying the client
        /// </summary>
        public static TimeSpan AsyncSleepTime => Instance._asyncSleepTime;

        /// <summary>
        /// Resolves the user behind a session through SessionManager. NotifyLandingPage uses the
        /// result for its role check.
        /// </summary>
        private string GetUser(string sessionId)
        {
            _logger.LogInfo("GetUser", "Get user from session id : " + sessionId);

            var user = _sessionManager.GetUser(sessionId);

            _logger.LogInfo("GetUser", "User retrieved : " + user);

            return user;
        }

        #endregion

        #region Subscribe / Unsubscribe

        /// <summary>
        /// Only subscriptions implementing IEntitySubscription are validated, through their own
        /// Check, for example whether the device still exists. All other subscriptions pass.
        /// </summary>
        private bool CheckSubscription(IAsyncSubscription subscription)
        {
            if (!(subscription is IEntitySubscription entitySubscription))
            {
                return true;
            }

            var result = entitySubscription.Check();

            _logger.LogDebug("Subscribe", $"Check {subscription.Type} subscription validity => {result}");

            return result;
        }

        /// <summary>
        /// Returns false only when the entity check fails; the check runs before the lock is taken.
        /// </summary>
        internal bool Subscribe(IAsyncSubscription subscription)
        {
            if (subscription == null)
            {
                throw new ArgumentNullException(nameof(subscription));
            }

            if (!CheckSubscription(subscription))
            {
                return false;
            }

            lock (_subscriptions)
            {
                // Duplicates are detected with the subscription's own Equals, by default the same
                // type and session. A duplicate is not added, yet true is still returned, so the
                // caller treats it as subscribed.
                if (_subscriptions.All(x => !x.Equals(subscription)))
                {
                    _logger.LogDebug("Subscribe", $"Add subscription {subscription}");
                    _subscriptions.Add(subscription);
                }
                return true;
            }
        }

        /// <summary>
        /// Removes every subscription of the session that has the given event type, whatever its
        /// concrete class.
        /// </summary>
        internal bool Unsubscribe(string sessionId, AsyncEventType type)
        {
            return Unsubscribe<IAsyncSubscription>(sessionId, x => x.Type == type);
        }

        /// <summary>
        /// Returns true when no subscription of type T for the session matching the condition
        /// remains, so it is also true when nothing was there to remove. GetSubscriptions takes the
        /// same lock again, which Monitor allows for the thread that already holds it.
        /// </summary>
        internal bool Unsubscribe<T>(string sessionId, Func<T, bool> condition) where T : IAsyncSubscription
        {
            lock (_subscriptions)
            {
                var toRemove = GetSubscriptions<T>(x => x.SessionId == sessionId && condition(x));
                foreach (var subscription in toRemove)
                {
                    _logger.LogDebug("Unsubscribe", $"removing {subscription.Type} from the subscription list");
                    _subscriptions.Remove(subscription);
                    subscription.Dispose();
                }

                return _subscriptions.Where(x => x is T).Cast<T>().Count(x => x.SessionId == sessionId && condition(x)) == 0;
            }
        }

        #endregion
        
        #region Global refresh subscription notification

        /// <summary>
        /// Get all subscriptions
        /// </summary>
        /// <typeparam name="T">subscription type</typeparam>
        /// <returns>matching subscriptions</returns>
        private T[] GetSubscriptions<T>(Func<T, bool> criteria = null)
        {
            // The criteria receives subscriptions already cast to T, so type-specific members such
            // as DeviceIdentifier or GroupId can be used in it.
            lock (_subscriptions)
            {
                var result = _subscriptions.Where(x => x is T).Cast<T>();
                if (criteria != null)
                {
                    result = result.Where(criteria);
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Serves the parameterless refreshes. Only subscriptions implementing the non-generic
        /// ISubscription with this Type are signalled; for DelayedSubscription the signal goes
        /// through its throttle.
        /// </summary>
        private void Notify(AsyncEventType type)
        {
            // Get all AsyncSubscription by type
            var subscriptions = GetSubscriptions<ISubscription>(x => x.Type == type);
            if (!subscriptions.Any())
            {
                return;
            }

            foreach (var subscription in subscriptions)
            {
                subscription.Notify();
            }
        }

        /// <summary>
        /// Refresh devices list 
        /// </summary>
        public void RefreshDevicesList()
        {
            Notify(AsyncEventType.DevicesList);
        }

        /// <summary>
        /// Refresh tasks list 
        /// </summary>
        public void RefreshTasksList(TaskType type = TaskType.All)
        {
            // Get all ALL AsyncSubscription
            var subscriptions = GetSubscriptions<TasksListSubscription>();
            if (!subscriptions.Any())
            {
                return;
            }

            // One event-args instance is shared by every recipient. Type defaults to TaskType.All
            // when the caller gives none.
            var e = new TasksListEventArgs { Type = type };
            // now notify all targeted sessions
            foreach (var subscription in subscriptions)
            {
                subscription.Notify(e);
            }
        }

        /// <summary>
        /// Refresh logs for commands 
        /// </summary>
        public void RefreshCommandsList()
        {
            Notify(AsyncEventType.LogCommands);
        }

        /// <summary>
        /// Refresh devices overview
        /// </summary>
        public void RefreshDevicesOverview()
        {
            Notify(AsyncEventType.DevicesOverview);
        }

        /// <summary>
        /// Update licenses list
        /// </summary>
        public void UpdateLicenses()
        {
            Notify(AsyncEventType.Licenses);
        }

        /// <summary>
        /// Blank or whitespace arguments also throw ArgumentNullException, not only null ones. The
        /// action string is passed on as the redirection URL.
        /// </summary>
        public void ForceLogout(string sessionId,string action)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                throw new ArgumentNullException(nameof(sessionId));
            }

            if (string.IsNullOrWhiteSpace(action))
            {
                throw new ArgumentNullException(nameof(action));
            }

            // Only the given session's ForceLogoutSubscription entries are reached.
            var subscriptions = GetSubscriptions<ForceLogoutSubscription>(x => x.SessionId == sessionId);
            if (!subscriptions.Any())
            {
                return;
            }

            var e = new ForceLogoutEventArgs { RedirectionUrl = action };
            // now notify all targeted sessions
            foreach (var subscription in subscriptions)
            {
                subscription.Notify(e);
            }
        }

        /// <summary>
        /// Refresh a device online status
        /// </summary>
        public void RefreshDeviceStatus(Guid agentIdentifier, bool isOnline, bool mqttConnected)
        {
            // Selection is by device, not by session, so every session watching this agent
            // receives the same status event.
            var subscriptions = GetSubscriptions<DeviceStatusSubscription>(x => x.DeviceIdentifier == agentIdentifier);
            if (!subscriptions.Any())
            {
                return;
            }

            var e = new DeviceStatusEventArgs
            {
                DeviceIdentifier = agentIdentifier,
                DeviceStatus = isOnline,
                MqttConnected = mqttConnected
            };

            foreach (var subscription in subscriptions)
            {
                subscription.Notify(e);
            }
        }

        /// <summary>
        /// Refresh a device reboot required status
        /// </summary>
        public void RefreshDeviceRebootRequired(Guid agentIdentifier, bool rebootRequired)
        {
            var subscriptions = GetSubscriptions<DeviceRebootRequiredSubscription>(x => x.DeviceIdentifier == agentIdentifier);
            if (!subscriptions.Any())
            {
                return;
            }

            var e = new DeviceRebootRequiredEventArgs
            {
                DeviceIdentifier = agentIdentifier,
                RebootRequired = rebootRequired
            };

            foreach (var subscription in subscriptions)
            {
                subscription.Notify(e);
            }
        }

        /// <summary>
        /// Refresh patch management
        /// </summary>
        public void RefreshPatchManagement(AgentPoco agent)
        {
            // Derives the agent's groups with ManagerCommon.GetGroups, so that group-level
            // subscribers are reached as well.
            RefreshPatchManagement(agent.AgentIdentifier, ManagerCommon.GetGroups(agent));
        }

        /// <summary>
        /// Refresh patch management
        /// </summary>
        public void RefreshPatchManagement(Guid agentIdentifier, int[] groups)
        {
            // Runs two independent passes. Device subscribers share one event; then each group
            // subscriber gets its own event carrying its GroupId. Example: groups {3, 7} reaches
            // subscriptions on group 3 and on group 7, and each is told its own id.
            var subscriptions = GetSubscriptions<PatchManagementDeviceSubscription>(x => x.DeviceIdentifier == agentIdentifier);
            if (subscriptions.Any())
            {
                var e = new PatchManagementDeviceEventArgs { DeviceIdentifier = agentIdentifier };
                foreach (var subscription in subscriptions)
                {
                    subscription.Notify(e);
                }
            }

            // patch groups
            var groupIds = new HashSet<int>(groups);
            // HashSet gives constant-time membership tests inside the filter, and duplicate group
            // ids collapse into one entry.
            var groupSubscriptions = GetSubscriptions<PatchManagementGroupSubscription>(x => groupIds.Contains(x.GroupId));
            if (groupSubscriptions.Any())
            {
                foreach (var subscription in groupSubscriptions)
                {
                    var e = new PatchManagementGroupEventArgs { GroupId = subscription.GroupId };
                    subscription.Notify(e);
                }
            }
        }

        /// <summary>
        /// Contexts are deduplicated by ConnectionId, so a second context for the same connection
        /// is ignored. This list is what CleanSubscriptions treats as live sessions.
        /// </summary>
        internal void AddContextToActiveSessions(HubCallerContext context)
        {
            lock (_targets)
            {
                if (_targets.All(x => x.ConnectionId != context.ConnectionId))
                {
                    _targets.Add(context);
                }
            }
        }

        /// <summary>
        /// Removes every entry with that ConnectionId. ToArray copies the matches first, because
        /// removing from a list while enumerating it throws.
        /// </summary>
        internal void RemoveContextFromActiveSessions(HubCallerContext hubCallerContext)
        {
            lock (_targets)
            {
                foreach (var hc in _targets.Where(x => x.ConnectionId == hubCallerContext.ConnectionId).ToArray())
                {
                    _targets.Remove(hc);
                }
            }
        }

        /// <summary>
        /// Returns the contexts of every connection of the session, which may be several or none. A
        /// blank id throws.
        /// </summary>
        internal HubCallerContext[] GetTargets(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                throw new ArgumentNullException();
            }

            lock (_targets)
            {
                // Session ids are derived from each context through Utils.GetSessionId on every
                // call, not cached.
                var contexts = _targets.Where(x => Utils.GetSessionId(x) == sessionId);
                return contexts.ToArray();
            }
        }

        public void RefreshGroups()
        {
            Notify(AsyncEventType.Groups);
        }

        public void RefreshTemplatesList()
        {
            Notify(AsyncEventType.TemplatesList);
        }

        public void RefreshDownloadsList()
        {
            Notify(AsyncEventType.DownloadsList);
        }

        public void RefreshUploadsList()
        {
            Notify(AsyncEventType.UploadsList);
        }

        public void RefreshCustomFieldList()
        {
            Notify(AsyncEventType.CustomFieldList);
        }

        public void RefreshCertificatesList()
        {
            Notify(AsyncEventType.CertificatesList);
        }

        public void RefreshGeneralSettings()
        {
            Notify(AsyncEventType.GeneralSettingsUpdated);
        }

        /// <summary>
        /// Broadcast variant: every VNC proxy subscriber gets an event with no Data.
        /// </summary>
        public void RefreshVncProxy()
        {
            // Get all ALL AsyncSubscription
            var subscriptions = GetSubscriptions<VncProxySubscription>();
            if (!subscriptions.Any())
            {
                return;
            }

            var e = new VncProxyEventArgs();
            // now notify all targeted sessions
            foreach (var subscription in subscriptions)
            {
                subscription.Notify(e);
            }
        }

        /// <summary>
        /// Per-session variant that carries the connection data. When the session has no
        /// subscription, nothing happens.
        /// </summary>
        public void RefreshVncProxy(string sessionId, IAsyncRequestData vncConnection)
        {
            var subscriptions = GetSubscriptions<VncProxySubscription>(x => x.SessionId == sessionId);
            if (!subscriptions.Any())
            {
                return;
            }

            var e = new VncProxyEventArgs { Data = vncConnection };

            foreach (var subscription in subscriptions)
            {
                subscription.Notify(e);
            }
        }

        public void RefreshMonitoringAlertCounter()
        {
            Notify(AsyncEventType.MonitoringAlertCounter);
        }

        public void RefreshOnOffMonitoring()
        {
            Notify(AsyncEventType.MonitoringOnOff);
        }

        public void UpdateNotificationCenter(string sessionId, IList<IAsyncRequestData> notifications)
        {
            // An empty list returns before any lookup, so subscribers never receive an empty
            // batch.
            if (notifications.Count == 0)
            {
                return;
            }

            var subscriptions = GetSubscriptions<NotificationsSubscription>(x => x.SessionId == sessionId);
            if (!subscriptions.Any())
            {
                return;
            }

            var e = new NotificationsEventArgs() { Notifications = notifications };

            // now notify all targeted sessions
            foreach (var subscription in subscriptions)
            {
                subscription.Notify(e);
            }
        }

        /// <summary>
        /// Every landing page subscriber is filtered by its session's user: only a user that
        /// resolves and holds the enroller_manage role is notified.
        /// </summary>
        public void NotifyLandingPage(string hostname, string ipAddress)
        {
            var subscriptions = GetSubscriptions<LandingPageSubscription>();
            if (!subscriptions.Any())
            {
                return;
            }

            var e = new LandingPageEventArgs { Hostname = hostname, IpAddress = ipAddress };
            // One DaoContext serves all role checks in the loop and is disposed after the last
            // subscriber.
            using (var ctx = DaoContext.Create(true))
            {
                var daoUser = ctx.Create<DaoUser>();
                foreach (var subscription in subscriptions)
                {
                    var user = GetUser(subscription.SessionId);
                    if (user != null && daoUser.IsUserInRole(user, "enroller_manage"))
                    {
                        subscription.Notify(e);
                    }
                }
            }
        }

        public void RefreshFirewallRules()
        {
            Notify(AsyncEventType.FirewallRules);
        }

        public void RefreshUserColumnsCache()
        {
            Notify(AsyncEventType.UserColumnsChanged);
        }

        public void RefreshAutoUpdateSettings(AutomaticUpdateType type)
        {
            var updateSubscritions = GetSubscriptions<AutoUpdateSettingsSubscription>();
            if (!updateSubscritions.Any())
            {
                return;
            }

            var e = new AutomaticUpdateEventArgs { Type = type };

            // now notify all targeted sessions
            foreach (var subscription in updateSubscritions)
            {
                subscription.Notify(e);
            }
        }

        /// <summary>
        /// As in RefreshDeviceStatus, selection is by device identifier across all sessions.
        /// </summary>
        public void RefreshConnectedUser(Guid agentIdentifier, UserInfo connectedUser)
        {
            var subscriptions = GetSubscriptions<ConnectedUserSubscription>(x => x.DeviceIdentifier == agentIdentifier);
            if (!subscriptions.Any())
            {
                return;
            }

            var e = new ConnectedUserEventArgs
            {
                DeviceIdentifier = agentIdentifier,
                ConnectedUser = connectedUser,
            };

            foreach (var subscription in subscriptions)
            {
                subscription.Notify(e);
            }
        }

        public void RefreshAndroid(bool updateCurrentEnterprise)
        {
            var subscriptions = GetSubscriptions<AndroidSubscription>();
            if (!subscriptions.Any())
            {
                return;
            }

            var e = new AndroidEventArgs { UpdateCurrentEnterprise = updateCurrentEnterprise };

            // now notify all targeted sessions
            foreach (var subscription in subscriptions)
            {
                subscription.Notify(e);
            }
        }

        /// <summary>
        /// Because of params, a caller may pass no templates and get an empty array. The event is
        /// still sent to every conformity subscriber.
        /// </summary>
        public void RefreshConformity(params int[] templates)
        {
            // Get all ConformitySubscription
            var subscriptions = GetSubscriptions<ConformitySubscription>();
            if (!subscriptions.Any())
            {
                return;
            }

            var e = new ConformityEventArgs { Templates = templates };

            // now notify all targeted sessions
            foreach (var subscription in subscriptions)
            {
                subscription.Notify(e);
            }
        }

        /// <summary>
        /// Same pattern as RefreshConformity, with automation ids in place of template ids.
        /// </summary>
        public void RefreshAutomations(params int[] automations)
        {
            // Get all AutomationsSubscription
            var subscriptions = GetSubscriptions<AutomationsSubscription>();
            if (!subscriptions.Any())
            {
                return;
            }

            var e = new AutomationsEventArgs { Automations = automations };

            // now notify all targeted sessions
            foreach (var subscription in subscriptions)
            {
                subscription.Notify(e);
            }
        }

        #endregion
    }
}
