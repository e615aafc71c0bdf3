/*
 * Runs the manager's single MQTT client. CreateInstance builds one shared engine from app
 * settings, using either a local broker manager or remote endpoints. Start resolves and commits
 * the MQTT identity in a serializable transaction, then connects over TLS with a retained "False"
 * will on the manager's state topic. Each connection bumps a generation counter, starts the topic
 * subscriptions and runs publishing actions that stop once that generation goes stale. Incoming
 * messages are routed by topic to database updates whose UI refreshes run after commit. Lost
 * connections schedule delayed reconnect threads serialized by a flag and one pending delay, and
 * Stop disposes the shared token source and semaphore only after every counted operation has
 * exited.
 */
using System;
using System.Collections.Generic;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Protocol;
using Newtonsoft.Json;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.PatchManagement;
using Miletia.Dao.Repository.WebManager;
using Miletia.Async;
using Miletia.Common;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Mqtt;
using Miletia.Common.Mqtt.PatchManagement;
using Miletia.Common.Utils;
using Miletia.Common.ThreadUtils;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;
using Miletia.Manager.Engines.PatchManagement;
using System.Text.RegularExpressions;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Web.Server.Administration;
using Utils = Miletia.Common.Utils.Utils;
using Miletia.BaseConfiguration;
using System.Linq;
using System.Collections.Concurrent;

namespace Miletia.ManagerMqtt
{

    /// <summary>
    /// Implements the DAO extension hooks (Name, RunSynchronously, Start) and the VNC stop event.
    /// The one instance lives in _instance, which the static helpers read.
    /// </summary>
    public class MqttEngine : IDaoExtension, IEngine
    {
        #region Static attributes

        /// <summary>
        /// Last MQTT problem recorded. It is written through the IssueType setter, which logs the
        /// change, or directly by ReportIdentityInitializationFailure, which does not.
        /// </summary>
        private static MqttIssueType _issueType;
        private const string DAO_EXTENSION_NAME = "MQTT";
        #endregion

        #region Singleton method
        /// <summary>
        /// Assigned only through LazyInitializer in CreateInstance. GetInstance and GetMqttInfo
        /// throw MqttNotAvailableException while it is null.
        /// </summary>
        private static MqttEngine _instance;

        /// <summary>
        /// Raised on every CreateInstance call that gets past initialization, including later calls
        /// that just return the existing instance.
        /// </summary>
        public static event MqttEngineHandler EngineLoaded;

        /// <summary>
        /// Contains information about the occured mqtt issue
        /// </summary>
        public static MqttIssueType IssueType
        {
            get
            {
                return _issueType;
            }
            internal set
            {
                // The assignment sits inside the interpolation, so the field is updated first and
                // the log line shows the new value.
                Logger.GetLogger(DAO_EXTENSION_NAME).Info($"Set issue type to {_issueType = value}");
            }
        }

        #endregion

        #region Attributes

        /// <summary>
        /// Validates both arguments, then picks a factory delegate from the MQTTBrokerIsLocal
        /// setting. The delegate only runs while no instance exists, so later calls with other
        /// arguments get the first engine.
        /// </summary>
        public static MqttEngine CreateInstance(IServer server, Func<string, string> serverPathMapper)
        {
            if(server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }
            if(serverPathMapper == null)
            {
                throw new ArgumentNullException(nameof(serverPathMapper));
            }
            Logger.GetLogger(DAO_EXTENSION_NAME).Info("############################ Initialize MQTT Engine #############################");
            try
            {
                Func<MqttEngine> createMqttEngine;
                // Only a value that parses as true selects the local broker. Missing, empty or
                // unparsable settings fall through to the remote branch.
                if(bool.TryParse(ConfigurationManager.AppSettings["MQTTBrokerIsLocal"], out var mqttBrokerIsLocal) && mqttBrokerIsLocal)
                {
                    createMqttEngine = () =>
                    {
                        Logger.GetLogger(DAO_EXTENSION_NAME).Info("Use local broker");
                        // LocalBrokerManager.CreateInstance is only reached if LazyInitializer
                        // actually invokes this delegate.
                        var localBrokerManager = LocalBrokerManager.CreateInstance(server, serverPathMapper);
                        return new MqttEngine(localBrokerManager);
                    };
                }
                else
                {
                    createMqttEngine = () =>
                    {
                        Logger.GetLogger(DAO_EXTENSION_NAME).Info("Use remote broker");
                        var configuration = new BrokerConfiguration();
                        // Remote endpoints are copied from settings without checks. An empty SSL
                        // authority is only rejected at connect time, where it sets
                        // AuthorityMisconfigured.
                        configuration.SslEndPoint = ConfigurationManager.AppSettings["MQTTBrokerAuthority"];
                        configuration.WssEndPoint = ConfigurationManager.AppSettings["MQTTBrokerAuthorityWS"];
                        return new MqttEngine(configuration);
                    };
                }
                // EnsureInitialized calls the factory only while _instance is null and returns
                // whichever instance ended up stored. Under a race the factory may run more than
                // once, but all callers receive the same stored object.
                var instance = LazyInitializer.EnsureInitialized(ref _instance, createMqttEngine);
                EngineLoaded?.Invoke(instance);
                return instance;
            }
            catch (Exception ex)
            {
                Logger.GetLogger(DAO_EXTENSION_NAME).Error("An error occurs while initializing MqttEngine");
                Logger.GetLogger(DAO_EXTENSION_NAME).Error(ex.Message);
                Logger.GetLogger(DAO_EXTENSION_NAME).Debug(ex.StackTrace);
                Logger.GetLogger(DAO_EXTENSION_NAME).Warn("############################ MQTT Engine has been initialized with failure #############################");
                // Failures from the factory or from EngineLoaded handlers are logged and rethrown
                // wrapped. If only a handler failed, _instance has already been stored.
                throw new TypeInitializationException("MqttEngine", ex);
            }
        }

        public static MqttEngine GetInstance()
        {
            if (_instance == null)
            {
                throw new MqttNotAvailableException();
            }
            return _instance;
        }
        
        private readonly ILogger _logger;
        /// <summary>
        /// Separate logger channel for identity resolution, commit and failure reports, kept apart
        /// from the engine's general log.
        /// </summary>
        private readonly ILogger _identityAudit = Logger.GetLogger(typeof(MqttEngine), "MqttIdentity");
        /// <summary>
        /// Cancelled by Stop. It is linked into connect timeouts and its wait handle ends reconnect
        /// delays. Disposal happens only in DisposeMqttResourcesIfIdle.
        /// </summary>
        private readonly CancellationTokenSource _shutdown = new CancellationTokenSource();
        /// <summary>
        /// Binary semaphore that serializes connect and reconnect attempts, so at most one
        /// ConnectAsync or ReconnectAsync is in flight.
        /// </summary>
        private readonly SemaphoreSlim _mqttConnectionLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards the stopping transition, the active-operation count, the shutdown and disposal
        /// flags, and lazy creation of the client.
        /// </summary>
        private readonly object _mqttLifecycleLock = new object();
        /// <summary>
        /// Started on each successful connection. It is stopped on reconfiguration, on connection
        /// loss and in Stop, always under _mqttEventLock.
        /// </summary>
        private readonly MqttSubscriptionRetry _mqttSubscriptions;
        /// <summary>
        /// Orders the connected and disconnected callbacks against subscription start and stop and
        /// against Stop.
        /// </summary>
        private readonly object _mqttEventLock = new object();
        /// <summary>
        /// Receives parsed MqttState values and applies them through ChangeAgentState. It is the
        /// first thing Stop shuts down.
        /// </summary>
        private readonly MqttAgentWillGuard _agentWillGuard;
        /// <summary>
        /// Incremented on each Connected callback. Background connected actions and disconnect
        /// handling compare their captured value with it to drop work left over from an older
        /// connection.
        /// </summary>
        private long _mqttConnectionGeneration;
        /// <summary>
        /// Volatile because many threads read it outside any lock; it is only set under
        /// _mqttLifecycleLock.
        /// </summary>
        private volatile bool _isStopping;
        /// <summary>
        /// Counts ConnectToBroker and ReconnectToBroker calls in progress. Shared resources are
        /// disposed only when it is zero after Stop has finished.
        /// </summary>
        private int _activeMqttOperations;
        private bool _shutdownCompleted;
        private bool _mqttResourcesDisposed;
        private readonly DaoFactory _daoFactory;

        /// <summary>
        /// Created lazily in ConnectToBrokerCore and reused across reconnections and configuration
        /// changes. It is null until the first connect attempt.
        /// </summary>
        private MQTTnet.Client.IMqttClient _clientMqtt;
        private readonly LocalBrokerManager _localBrokerManager;
        private BrokerConfiguration _configuration;
        /// <summary>
        /// Set by Start after the identity commit and cleared again if identity or first connection
        /// fails. ConnectToBrokerCore writes the broker endpoints into it.
        /// </summary>
        private MqttInfo _mqttInfo;

        /// <summary>
        /// At most one pending hello timer per agent. An entry is removed by whichever side
        /// finishes first, the elapsed timer or a cancellation.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _mqttHelloTimeouts = new ConcurrentDictionary<Guid, CancellationTokenSource>();
        /// <summary>
        /// Each pattern requires exactly two segments after "managers" and captures the device
        /// segment. For example "managers/a/b/devices/1234/MqttState" gives id "1234". MqttState
        /// ids may be a Guid or a hash; the other handlers require a Guid.
        /// </summary>
        private readonly Regex AgentStateRegex = new Regex(@"^managers/[^\/]+/[^\/]+/devices/(?<id>[^\/]+)/MqttState$");
        private readonly Regex AgentCurrentUserRegex = new Regex(@"^managers/[^\/]+/[^\/]+/devices/(?<id>[^\/]+)/CurrentUser$");
        private readonly Regex PM_RebootRequiredRegex = new Regex(@"^managers/[^\/]+/[^\/]+/devices/(?<id>[^\/]+)/patch-management/rebootRequired$");
        private readonly Regex PM_SearchStatusRegex = new Regex(@"^managers/[^\/]+/[^\/]+/devices/(?<id>[^\/]+)/patch-management/searchStatus$");
        private readonly Regex PM_UpdateStatusRegex = new Regex(@"^managers/[^\/]+/[^\/]+/devices/(?<id>[^\/]+)/patch-management/updateStatus$");
        private readonly Regex PM_UpdateTakenRegex = new Regex(@"^managers/[^\/]+/[^\/]+/devices/(?<id>[^\/]+)/patch-management/updateTaken$");
        /// <summary>
        /// Set by UpdateShortPulse while disconnected and replayed on each later connection. When
        /// it is null, connection uses 120 seconds.
        /// </summary>
        private Action DoUpdateShortPulse;

        /// <summary>
        /// Chains to the configuration constructor with the manager's configuration, then hooks the
        /// change event. Removing before adding keeps exactly one handler attached.
        /// </summary>
        private MqttEngine(LocalBrokerManager localBrokerManager)
            : this((BrokerConfiguration)localBrokerManager.Configuration)
        {
            _localBrokerManager = localBrokerManager;
            _localBrokerManager.ConfigurationChanged -= OnBrokerConfigurationChanged;
            _localBrokerManager.ConfigurationChanged += OnBrokerConfigurationChanged;
        }

        /// <summary>
        /// Replaces the configuration and reconnects synchronously on the raising thread. After
        /// Stop, ConnectToBroker returns at once.
        /// </summary>
        private void OnBrokerConfigurationChanged(BrokerConfiguration configuration)
        {
            _logger.Info("EMQX configuration changed");
            _configuration = configuration;
            ConnectToBroker();
        }

        private MqttEngine(BrokerConfiguration configuration)
        {
            _logger = Logger.GetLogger(this, DAO_EXTENSION_NAME);
            // The guard applies agent states through ChangeAgentState and reports its failures and
            // progress through this engine's logger.
            _agentWillGuard = new MqttAgentWillGuard(ChangeAgentState, exception => _logger.Error("Unable to apply delayed agent MQTT will", exception), null, message => _logger.Info(message));
            // Subscriptions go through the current client and may retry only while not stopping
            // and connected. The per-attempt timeout is the client's option Timeout, or a fresh
            // MqttClientOptions default before options exist.
            _mqttSubscriptions = new MqttSubscriptionRetry(
                (options, token) => _clientMqtt.SubscribeAsync(options, token),
                () => !_isStopping && _clientMqtt != null && _clientMqtt.IsConnected,
                message => _logger.Info(message),
                message => _logger.Warn(message),
                (message, exception) => _logger.Error(message, exception),
                new MqttSubscriptionRetryOptions
                {
                    SubscriptionTimeout = () => _clientMqtt.Options?.Timeout ?? new MqttClientOptions().Timeout
                });

            _daoFactory = new DaoFactory();
            _configuration = configuration;
        }

        #endregion

        #region IDaoExtension

        string IDaoExtension.Name => DAO_EXTENSION_NAME;
        bool IDaoExtension.RunSynchronously => false;

        /// <summary>
        /// Resolves identity in a Serializable transaction and commits it. Only then does it
        /// publish _mqttInfo and connect. Any failure leaves _mqttInfo null, so GetMqttInfo keeps
        /// throwing.
        /// </summary>
        void IDaoExtension.Start()
        {
            DaoTransaction transaction = null;
            MqttInfo mqttInfo;
            var identityMessages = new List<string>();
            // Records how far initialization got so the failure report names the stage:
            // transaction-begin, configuration-resolution or transaction-commit.
            var identityStage = "transaction-begin";
            _identityAudit.Info("MQTT identity initialization started; mode=" + (_localBrokerManager != null ? "local" : "remote"));
            try
            {
                transaction = _daoFactory.CreateDaoTransaction();
                transaction.BeginWithIsolation(System.Data.IsolationLevel.Serializable);
                var daoConfiguration = _daoFactory.CreateDaoManagerConfiguration(transaction);
                identityStage = "configuration-resolution";
                _identityAudit.Debug("MQTT identity initialization stage; stage=" + identityStage);
                // Receives the local/remote flag, a strict config reader, a save-on-commit writer,
                // the username and password settings, and a sink for its messages. The messages
                // are logged only after the commit succeeds.
                mqttInfo = MqttIdentityResolver.Resolve(
                    _localBrokerManager != null,
                    daoConfiguration.RetrieveConfigStrict,
                    daoConfiguration.SaveConfigurationOnCommit,
                    ConfigurationManager.AppSettings["MQTTBrokerUsername"],
                    ConfigurationManager.AppSettings["MQTTBrokerPassword"],
                    identityMessages.Add);
                identityStage = "transaction-commit";
                // A false commit result becomes an exception, so the catch rolls back and reports
                // the transaction-commit stage.
                if (!transaction.Commit(new MqttIdentityTransactionLogger(_identityAudit, identityStage)))
                {
                    throw new InvalidOperationException("The MQTT identity transaction could not be committed.");
                }
            }
            catch (Exception e)
            {
                // The transaction is null only if CreateDaoTransaction itself threw. The session
                // is closed in finally after any rollback.
                transaction?.Rollback();
                _mqttInfo = null;
                ReportIdentityInitializationFailure(_identityAudit, identityStage, e);
                throw;
            }
            finally
            {
                transaction?.CloseSession();
            }
            // Resolution messages are written only once the configuration is committed, so a
            // rolled-back attempt leaves none of them in the audit log.
            foreach (var message in identityMessages)
            {
                _identityAudit.Info(message);
            }
            _identityAudit.Info("MQTT identity configuration committed");
            _mqttInfo = mqttInfo;
            try
            {
                // ConnectToBrokerCore swallows connect-time failures, but the missing-authority
                // and missing-password errors and endpoint parsing errors escape to here and clear
                // _mqttInfo.
                ConnectToBroker();
            }
            catch (Exception e)
            {
                _mqttInfo = null;
                _identityAudit.Error("MQTT connection initialization failed after identity commit; errorType=" + e.GetType().Name);
                throw;
            }
        }

        /// <summary>
        /// Sets the issue field without going through the logging setter. The audit line shows the
        /// exception message only for MqttIdentityConfigurationException; other errors get a
        /// generic reason so their message is not written.
        /// </summary>
        private static void ReportIdentityInitializationFailure(ILogger audit, string stage, Exception exception)
        {
            _issueType = MqttIssueType.IdentityConfigurationInvalid;
            string publicReason = exception is MqttIdentityConfigurationException
                ? exception.Message
                : "Configuration storage operation failed";
            audit.Error("MQTT identity initialization failed; stage=" + stage +
                        "; errorType=" + exception.GetType().Name +
                        "; reason=" + publicReason);
        }

        /// <summary>
        /// No-op when CreateInstance never succeeded.
        /// </summary>
        public static void StopInstance()
        {
            _instance?.Stop();
        }

        /// <summary>
        /// Idempotent: the first caller sets _isStopping under the lifecycle lock and a second
        /// caller returns at once, even if the first is still running. Order: stop the will guard,
        /// cancel shared waits, stop subscriptions, unhook config changes, cancel hello timers,
        /// dispose the client.
        /// </summary>
        internal void Stop()
        {
            lock (_mqttLifecycleLock)
            {
                if (_isStopping)
                {
                    return;
                }
                _isStopping = true;
            }
            try
            {
                _logger.Info("Stop MQTT engine");
                _agentWillGuard.Stop();
                // Cancelling here makes a pending semaphore wait, reconnect delay or connect
                // timeout end with cancellation, which those paths treat as stopping.
                _shutdown.Cancel();
                lock (_mqttEventLock)
                {
                    _mqttSubscriptions.Stop("manager stopping");
                }
                if (_localBrokerManager != null)
                {
                    _localBrokerManager.ConfigurationChanged -= OnBrokerConfigurationChanged;
                }
                // ConcurrentDictionary.Keys returns a snapshot, so removing entries while looping
                // is allowed.
                foreach (var agentIdentifier in _mqttHelloTimeouts.Keys)
                {
                    CancelHelloMqttTimeout(agentIdentifier);
                }
                try
                {
                    // Disposal errors are logged and swallowed so the finally block still marks
                    // shutdown complete.
                    _clientMqtt?.Dispose();
                }
                catch (Exception e)
                {
                    _logger.Error("Unable to dispose MQTT client while stopping manager", e);
                }
            }
            finally
            {
                lock (_mqttLifecycleLock)
                {
                    // If a connect or reconnect is still counted, disposal is skipped here and
                    // done by that operation's ExitMqttOperation.
                    _shutdownCompleted = true;
                    DisposeMqttResourcesIfIdle();
                }
            }
        }

        /// <summary>
        /// Refuses new operations once stopping has begun; otherwise it counts the operation so
        /// Stop's resource disposal waits for it.
        /// </summary>
        private bool TryEnterMqttOperation()
        {
            lock (_mqttLifecycleLock)
            {
                if (_isStopping)
                {
                    return false;
                }
                _activeMqttOperations++;
                return true;
            }
        }

        private void ExitMqttOperation()
        {
            lock (_mqttLifecycleLock)
            {
                _activeMqttOperations--;
                DisposeMqttResourcesIfIdle();
            }
        }

        /// <summary>
        /// Must be called with _mqttLifecycleLock held. Example: Stop completes while one reconnect
        /// is active (count 1), so nothing is disposed. When that reconnect exits, the count is 0
        /// and the token source and semaphore are disposed once.
        /// </summary>
        private void DisposeMqttResourcesIfIdle()
        {
            if (!_shutdownCompleted || _activeMqttOperations != 0 || _mqttResourcesDisposed)
            {
                return;
            }
            _mqttResourcesDisposed = true;
            _shutdown.Dispose();
            _mqttConnectionLock.Dispose();
        }

        #endregion

        #region IEngine
        /// <summary>
        /// Raised with a repeater id from the proviewer topic, or with the first eight characters
        /// of an agent Guid when that agent is marked disconnected.
        /// </summary>
        public event VncStopMessageReceivedHandler VncStopReceived;

        #endregion

        /// <summary>
        /// Throws while no engine exists or while identity has not been committed, or was cleared
        /// after a failed start or connect.
        /// </summary>
        public static MqttInfo GetMqttInfo()
        {
            if (_instance?._mqttInfo == null)
            {
                throw new MqttNotAvailableException();
            }
            return _instance._mqttInfo;
        }

        /// <summary>
        /// Starts a delayed timeout that sets MqttConnected to false
        /// if sync from agent never comes
        /// </summary>
        public void StartHelloMqttTimeout(Guid agentIdentifier)
        {
            // Any existing timer for the agent is cancelled first. If a concurrent call adds its
            // own timer in between, TryAdd fails, this source is disposed and the other timer is
            // kept.
            if (agentIdentifier == Guid.Empty)
            {
                return;
            }
            CancelHelloMqttTimeout(agentIdentifier);
            var timeout = new CancellationTokenSource();
            if (!_mqttHelloTimeouts.TryAdd(agentIdentifier, timeout))
            {
                timeout.Dispose();
                return;
            }
            Task.Run(async () =>
            {
                var ownsTimer = false;
                try
                {
                    // Waits a random 15 to 18 seconds. Cancellation makes Task.Delay throw, which
                    // is caught below.
                    await Task.Delay(TimeSpan.FromSeconds(Utils.RandomIntUnbiased(15, 18)), timeout.Token).ConfigureAwait(false);
                    // Removing the exact key and value pair succeeds only if this source is still
                    // registered, so a timer that was replaced or cancelled after waking does not
                    // fire.
                    ownsTimer = ((ICollection<KeyValuePair<Guid, CancellationTokenSource>>)_mqttHelloTimeouts).Remove(new KeyValuePair<Guid, CancellationTokenSource>(agentIdentifier, timeout));
                    if (!ownsTimer)
                    {
                        // A newer timer superseded or canceled us while the
                        // awakened callback was still waiting for the lock.
                        return;
                    }
                    OnHelloMqttTimeoutElapsed(agentIdentifier);
                }
                catch (TaskCanceledException)
                {
                    // Ignore if canceled
                }
                catch (OperationCanceledException)
                {
                    // Ignore if canceled
                }
                finally
                {
                    // Only the owner disposes its source; on the cancellation path
                    // CancelHelloMqttTimeout has already disposed it.
                    if (ownsTimer)
                    {
                        timeout.Dispose();
                    }
                }
            });
        }

        /// <summary>
        /// Cancels a delayed timeout that sets MqttConnected to false
        /// if sync from agent never comes
        /// </summary>
        private void CancelHelloMqttTimeout(Guid agentIdentifier)
        {
            if (agentIdentifier == Guid.Empty)
            {
                return;
            }
            // Removing before cancelling means the woken timer's own pair removal fails, so it
            // never runs the elapsed handler.
            if (!_mqttHelloTimeouts.TryRemove(agentIdentifier, out var existingTimeout))
            {
                return;
            }
            existingTimeout.Cancel();
            existingTimeout.Dispose();
        }

        /// <summary>
        /// Only flips MqttConnected from true to false. A missing pulse row or an already false
        /// flag commits an empty transaction. IsOnline is left unchanged, unlike in
        /// ChangeAgentState.
        /// </summary>
        private void OnHelloMqttTimeoutElapsed(Guid agentIdentifier)
        {
            var transaction = _daoFactory.CreateDaoTransaction();
            try
            {
                transaction.Begin();
                var daoPulse = _daoFactory.CreateDaoLastPulse(transaction);
                var lastPulse = daoPulse.GetByAgentIdentifier(agentIdentifier);
                if (lastPulse == null || !lastPulse.MqttConnected)
                {
                    transaction.Commit(_logger);
                    return;
                }
                _logger.Debug($"[agent:{agentIdentifier}] MQTT hello timeout reached, set MQTT connectivity to false");
                lastPulse.MqttConnected = false;
                daoPulse.Update(lastPulse);
                // The device list refresh runs only if the commit succeeds.
                transaction.TransactionCommitted += () => AsyncRequestEngine.Instance.RefreshDevicesList();
                transaction.Commit(_logger);
            }
            catch (Exception e)
            {
                _logger.Error($"[agent:{agentIdentifier}] Error while handling MQTT hello timeout", e);
                transaction.Rollback();
            }
            finally
            {
                transaction.CloseSession();
            }
        }

        /// <summary>
        /// Counted as an MQTT operation so Stop cannot dispose the semaphore under it. Returns
        /// without connecting once stopping has begun.
        /// </summary>
        private void ConnectToBroker()
        {
            if (!TryEnterMqttOperation())
            {
                return;
            }
            try
            {
                ConnectToBrokerWithLock();
            }
            finally
            {
                ExitMqttOperation();
            }
        }

        private void ConnectToBrokerWithLock()
        {
            try
            {
                // A wait cancelled by Stop returns silently. The semaphore is released in finally
                // only after it was acquired.
                _mqttConnectionLock.Wait(_shutdown.Token);
            }
            catch (OperationCanceledException) when (_isStopping)
            {
                return;
            }
            try
            {
                ConnectToBrokerCore();
            }
            finally
            {
                _mqttConnectionLock.Release();
            }
        }

        /// <summary>
        /// Stops subscriptions, disconnects a still-connected client, copies endpoints, validates
        /// them, builds options and connects. Validation errors are thrown, while connect errors
        /// are only logged.
        /// </summary>
        private void ConnectToBrokerCore()
        {
            if (_isStopping)
            {
                return;
            }
            lock (_mqttEventLock)
            {
                _mqttSubscriptions.Stop("MQTT broker configuration changing");
            }
            if (_clientMqtt != null && _clientMqtt.IsConnected)
            {
                _logger.Info("Client is already connected, call disconnect before reconnect");
                // Disconnecting first lets a configuration change reconnect with the new endpoints
                // and credentials.
                _clientMqtt.DisconnectAsync().GetAwaiter().GetResult();
            }
            // Needs _mqttInfo, which Start assigns before its first connect.
            _mqttInfo.SslEndPoint = _configuration.SslEndPoint;
            _mqttInfo.WssEndPoint = _configuration.WssEndPoint;
            if (string.IsNullOrEmpty(_mqttInfo.SslEndPoint))
            {
                IssueType = MqttIssueType.AuthorityMisconfigured;
                throw new Exception("MQTT Broker Authority is not set");
            }
            _logger.Debug("Prepare MQTT client options");
            // The SSL endpoint must be "host:port". For example "broker.local:8883" gives host
            // "broker.local" and port 8883. A missing port or non-numeric port throws here,
            // outside the try, so it reaches the caller.
            var ep = _mqttInfo.SslEndPoint.Split(':');
            var host = ep[0];
            var port = int.Parse(ep[1]);

            var credentials = _mqttInfo.GetCredentials();
            // With a local broker a password is mandatory. The same user and password go to the
            // local broker manager and into the client options.
            if (_localBrokerManager != null)
            {
                if (string.IsNullOrWhiteSpace(credentials.Password))
                {
                    IssueType = MqttIssueType.PasswordRequired;
                    throw new Exception("Unable to connect to the local broker without password");
                }
                _localBrokerManager.SetCredentials(credentials.User, credentials.Password);
            }
            // Clean session, 15-second keep-alive and TLS. The will is a retained QoS 0 "False" on
            // the manager's MqttState topic, which the broker publishes if the client drops
            // without a proper disconnect. PublishManagerConnectedState replaces it with "True"
            // after connecting.
            var options = new MqttClientOptionsBuilder()
                .WithClientId(_mqttInfo.MqttClientId)
                .WithCredentials(credentials.User, credentials.Password)
                .WithTcpServer(host, port, System.Net.Sockets.AddressFamily.Unspecified)
                .WithTlsOptions(o => o.UseTls(true))
                .WithCleanSession(true)
                .WithKeepAlivePeriod(new TimeSpan(0, 0, 15))
                .WithWillTopic(_mqttInfo.MqttRootTopic + "/MqttState")
                .WithWillQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce)
                .WithWillPayload("False")
                .WithWillRetain(true)
                .Build();

            try
            {
                // Stop sets _isStopping under the same lock before disposing the client, so this
                // check keeps a new client from being created after Stop.
                lock (_mqttLifecycleLock)
                {
                    if (_isStopping)
                    {
                        return;
                    }
                    if (_clientMqtt == null)
                    {
                        _logger.Debug("Create MQTT client");
                        var factory = new MqttFactory();
                        _clientMqtt = factory.CreateMqttClient();
                    }
                }
                // The client is reused, so each handler is removed before being added to keep one
                // registration per handler across repeated connects.
                _clientMqtt.ConnectedAsync -= ClientMqtt_Connected;
                _clientMqtt.ConnectedAsync += ClientMqtt_Connected;
                _clientMqtt.ApplicationMessageReceivedAsync -= ClientMqtt_PublishArrived;
                _clientMqtt.ApplicationMessageReceivedAsync += ClientMqtt_PublishArrived;
                _clientMqtt.DisconnectedAsync -= ClientMqtt_ConnectionLost;
                _clientMqtt.DisconnectedAsync += ClientMqtt_ConnectionLost;
                _logger.Info("Try to connect to broker: " + _mqttInfo.SslEndPoint);
                // Bounded by the options timeout and by Stop through ConnectWithTimeout.
                ConnectWithTimeout(options.Timeout, token => _clientMqtt.ConnectAsync(options, token), "connection");
            }
            catch (OperationCanceledException) when (_isStopping)
            {
                _logger.Info("Manager stopping, cancel MQTT connection");
            }
            catch (Exception e)
            {
                _logger.Error("Unable to connect to broker: " + (e.InnerException?.Message ?? e.Message));
                _logger.Debug(e.StackTrace);
            }
        }

        /// <summary>
        /// Wraps awaiting a connection call so we can enforce proper timeout. Although exceptions are caught inside the function
        /// calling it we still need a specific catch for TimoutException.
        /// MQTT.NET uses the Timeout property specified in client options at many different places, so that part doesn't need
        /// any specific handling.
        /// </summary>
        /// <param name="timeout">The timeout to wait for before aborting the operation.</param>
        /// <param name="connect">The operation to await before timeout.</param>
        /// <param name="operation">The name of the operation being applied for logging purposes.</param>
        private void ConnectWithTimeout(TimeSpan timeout, Func<CancellationToken, Task> connect, string operation)
        {
            using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token))
            {
                // The linked source cancels on either Stop or the timeout. For example, a
                // 10-second timeout cancels after 10 seconds and logs "MQTT connection timed out
                // after 10 seconds".
                cancellation.CancelAfter(timeout);
                try
                {
                    connect(cancellation.Token).GetAwaiter().GetResult();
                    // Turns a cancellation that raced with a completed connect into the timeout or
                    // stopping branch.
                    cancellation.Token.ThrowIfCancellationRequested();
                }
                catch (Exception) when (cancellation.IsCancellationRequested)
                {
                    if (_isStopping)
                    {
                        _logger.Info("Manager stopping, cancel MQTT " + operation);
                    }
                    else
                    {
                        _logger.Warn($"MQTT {operation} timed out after {timeout.TotalSeconds} seconds");
                    }
                }
                catch (MQTTnet.Exceptions.MqttCommunicationTimedOutException)
                {
                    _logger.Warn($"MQTT {operation} timed out after {timeout.TotalSeconds} seconds");
                }
            }
        }

        /// <summary>
        /// Empty payloads are ignored. JSON parsing accepts "true", "false" and "null"; null goes
        /// to the will guard as a will-style state. Payloads that parse neither way are logged and
        /// dropped.
        /// </summary>
        private void ProcessMqttState(string agentId, byte[] messagePayload)
        {
            if (messagePayload == null || messagePayload.Length == 0)
            {
                _logger.Warn("[agent:" + agentId + "] Received empty payload on MqttState topic");
                return;
            }

            var raw = Encoding.UTF8.GetString(messagePayload);
            bool? state;

            try
            {
                state = JsonConvert.DeserializeObject<bool?>(raw);
            }
            catch (JsonException)
            {
                // Keep support for historical payloads like "True", "False" or ""
                if (!bool.TryParse(raw, out var parsedState))
                {
                    _logger.Warn("[agent:" + agentId + "] Received invalid payload on MqttState topic: " + raw);
                    return;
                }
                state = parsedState;
            }

            // The guard decides when ChangeAgentState runs; it may apply the state later.
            _agentWillGuard.Handle(agentId, state);
        }

        /// <summary>
        /// The work runs in a thread-pool task whose Task is returned to the client. Topics are
        /// checked in a fixed order: LongPulse, MqttState, rebootRequired, searchStatus,
        /// updateStatus, updateTaken, CurrentUser, proviewer, and anything else is logged as
        /// unknown.
        /// </summary>
        private Task ClientMqtt_PublishArrived(MqttApplicationMessageReceivedEventArgs e)
        {
            return Task.Run(() =>
            {
                // Set just before CurrentUser deserialization, so only that path's JSON errors go
                // to the warning catch; all others are logged as errors.
                string payloadType = null;
                try
                {
                    Utils.SetThreadName($"MQTTEngine_PublishArrived_{DateTime.Now:yyyy-MM-ddTHH:mm:ss}");
                    string topic = e.ApplicationMessage.Topic;
                    var messagePayload = e.ApplicationMessage.Payload;
                    // The payload is a JSON TimeSpan. For example "04:00:00" in quotes becomes
                    // 14400 seconds, stored as pulse_frequency_mqtt. The int cast drops fractional
                    // seconds.
                    if (topic == this._mqttInfo.MqttRootTopic + "/Settings/LongPulse")
                    {
                        try
                        {
                            var longPulse = JsonConvert.DeserializeObject<TimeSpan>(Encoding.UTF8.GetString(messagePayload));
                            DaoManagerConfiguration.SaveConfig("pulse_frequency_mqtt", (int)longPulse.TotalSeconds);
                        }
                        catch(Exception ex)
                        {
                            _logger.Warn("Received message on LongPulse topic but payload is invalid", ex);
                        }
                    }
                    else
                    {
                        var mqttStateMatch = AgentStateRegex.Match(topic);
                        if (mqttStateMatch != null && mqttStateMatch.Success)
                        {
                            ProcessMqttState(mqttStateMatch.Groups["id"].Value, messagePayload);
                        }
                        else 
                        {
                            var rebootRequiredMatch = PM_RebootRequiredRegex.Match(topic);
                            if (rebootRequiredMatch != null && rebootRequiredMatch.Success) 
                            {
                                // The id must be a Guid and the payload "true" or "false" in any
                                // case; otherwise the message is silently dropped.
                                if (Guid.TryParse(rebootRequiredMatch.Groups["id"].Value, out var agentIdentifier) && bool.TryParse(Encoding.UTF8.GetString(messagePayload), out var rebootRequired))
                                {
                                    SetRebootRequired(agentIdentifier, rebootRequired);
                                }
                            }
                            else 
                            {
                                var searchStatusMatch = PM_SearchStatusRegex.Match(topic);
                                if (searchStatusMatch != null && searchStatusMatch.Success) 
                                {
                                    // The payload is a SearchStatus name, matched
                                    // case-insensitively; Enum.TryParse also accepts numeric text.
                                    // Invalid ids or values are dropped.
                                    if (Guid.TryParse(searchStatusMatch.Groups["id"].Value, out var agentIdentifier) && Enum.TryParse<SearchStatus>(Encoding.UTF8.GetString(messagePayload), true, out var searchStatus)) 
                                    {
                                        SetSearchStatus(agentIdentifier, searchStatus);
                                    }
                                }
                                else 
                                {
                                    var updateStatusMatch = PM_UpdateStatusRegex.Match(topic);
                                    if (updateStatusMatch != null && updateStatusMatch.Success)
                                    {
                                        if (Guid.TryParse(updateStatusMatch.Groups["id"].Value, out var agentIdentifier))
                                        {
                                            var payload = Encoding.UTF8.GetString(messagePayload);
                                            try
                                            {
                                                // Deserialization errors and errors from the
                                                // database work in SetUpdateStatus are both logged
                                                // here.
                                                var updateStatus = JsonConvert.DeserializeObject<UpdateStatus>(payload);
                                                SetUpdateStatus(agentIdentifier, updateStatus);
                                            }
                                            catch(Exception ex)
                                            {
                                                _logger.Error("Error while processing UpdateStatus", ex);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        var updateTakenMatch = PM_UpdateTakenRegex.Match(topic);
                                        if (updateTakenMatch != null && updateTakenMatch.Success)
                                        {
                                            if (Guid.TryParse(updateTakenMatch.Groups["id"].Value, out var agentIdentifier))
                                            {
                                                var payload = Encoding.UTF8.GetString(messagePayload);
                                                try
                                                {
                                                    // The payload is a JSON string holding a Guid, that
                                                    // is the Guid text in double quotes.
                                                    var updateIdentifier = JsonConvert.DeserializeObject<Guid>(payload);
                                                    SetUpdateTaken(agentIdentifier, updateIdentifier);
                                                }
                                                catch (Exception ex)
                                                {
                                                    _logger.Error("Error while processing UpdateStatus", ex);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            var currentUserMatch = AgentCurrentUserRegex.Match(topic);
                                            if (currentUserMatch != null && currentUserMatch.Success)
                                            {
                                                // Unlike MqttState, CurrentUser messages with a
                                                // non-Guid device segment are ignored.
                                                if (!Guid.TryParse(currentUserMatch.Groups["id"].Value, out var agentIdentifier))
                                                {
                                                    return;
                                                }

                                                var raw = messagePayload == null || messagePayload.Length == 0
                                                    ? null
                                                    : Encoding.UTF8.GetString(messagePayload).Trim();

                                                // An empty or whitespace payload, None, or None in
                                                // quotes all mean no user is logged on, and clear
                                                // the stored user.
                                                if (string.IsNullOrWhiteSpace(raw) ||
                                                    string.Equals(raw, "None", StringComparison.OrdinalIgnoreCase) ||
                                                    string.Equals(raw, "\"None\"", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    UpdateCurrentUser(agentIdentifier, null);
                                                    return;
                                                }

                                                payloadType = "CurrentUser";
                                                // Anything else must be a JSON user object. A
                                                // malformed one reaches the JsonException catch with
                                                // payloadType set.
                                                var userInfo = JsonConvert.DeserializeObject<UserInfo>(raw);
                                                UpdateCurrentUser(agentIdentifier, userInfo);
                                            }
                                            else if (topic == this._mqttInfo.MqttRootTopic + "/proviewer")
                                            {
                                                // The raw text is passed unchanged as the repeater
                                                // id to VncStopReceived handlers.
                                                string repeaterId = Encoding.UTF8.GetString(messagePayload);
                                                _logger.Info("Received ProViewer repeaterId to kill: " + repeaterId);
                                                VncStopReceived?.Invoke(repeaterId);
                                            }
                                            else
                                            {
                                                _logger.Warn("Received unknown MQTT message on topic: " + topic);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (JsonException jsonException) when (!string.IsNullOrWhiteSpace(payloadType))
                {
                    _logger.Warn("Received message with invalid JSON payload on topic related to " + payloadType, jsonException);
                }
                catch (Exception ex)
                {
                    _logger.Error("Error while processing MQTT message", ex);
                }
            });
        }

        /// <summary>
        /// A user flagged IsEmptyUser is stored as null. Without a pulse row nothing is written and
        /// an empty transaction commits. Device list and connected-user refreshes run only after
        /// commit.
        /// </summary>
        private void UpdateCurrentUser(Guid agentIdentifier, UserInfo userInfo)
        {
            if (agentIdentifier == Guid.Empty)
            {
                return;
            }
            var currentUser = userInfo?.IsEmptyUser == true ? null : userInfo;
            _logger.Debug($"Update current user for agent {agentIdentifier}: {(currentUser == null ? "No user connected" : $"{currentUser.Domain}\\{currentUser.Username}")}");
            var transaction = _daoFactory.CreateDaoTransaction();
            try
            {
                transaction.Begin();
                var daoPulse = _daoFactory.CreateDaoLastPulse(transaction);
                var lastPulse = daoPulse.GetByAgentIdentifier(agentIdentifier);
                if (lastPulse != null)
                {
                    lastPulse.CurrentUser = currentUser;
                    daoPulse.Update(lastPulse);
                    transaction.TransactionCommitted += () =>
                    {
                        AsyncRequestEngine.Instance.RefreshDevicesList();
                        AsyncRequestEngine.Instance.RefreshConnectedUser(agentIdentifier, currentUser);
                    };
                }
                // A false commit result only logs a warning; no rollback is attempted on that
                // path.
                if (!transaction.Commit())
                {
                    _logger.Warn("Failed to commit transaction while updating current user");

                }
            }
            catch (Exception e)
            {
                _logger.Error("Error while updating current user", e);
                transaction.Rollback();
            }
            finally
            {
                transaction.CloseSession();
            }
        }

        /// <summary>
        /// Error statuses copy the error text and code and clear AllowInstallation and Taken; every
        /// other status clears the error fields. Unknown agents or updates leave the database
        /// untouched.
        /// </summary>
        private void SetUpdateStatus(Guid agentIdentifier, UpdateStatus updateStatus)
        {
            using (var ctx = DaoContext.Create(false))
            {
                var agentDao = ctx.Create<DaoAgent>();
                var agent = agentDao.Get(agentIdentifier);
                if(agent != null)
                {
                    var pmDao = ctx.Create<DaoPatchManagement>();
                    var update = pmDao.Get(agent, updateStatus.UpdateId);
                    if (update != null)
                    {
                        update.Status = updateStatus.Status;
                        switch (update.Status)
                        {
                            case AgentUpdateStatus.CloudErrorDeclined:
                            case AgentUpdateStatus.CloudErrorRetry:
                            case AgentUpdateStatus.InternalError:
                                update.ErrorMessage = updateStatus.ErrorMessage;
                                update.ErrorCode = updateStatus.ErrorCode;
                                update.AllowInstallation = false;
                                update.Taken = false;
                                break;
                            default:
                                update.ErrorMessage = null;
                                update.ErrorCode = null;
                                break;
                        }
                        pmDao.Update(update);                        
                        // After commit the next pending update is offered to the agent and the
                        // patch-management view is refreshed.
                        ctx.TransactionCommitted += () =>
                        {
                            PublishNextUpdateToInstall(agent.AgentIdentifier);
                            AsyncRequestEngine.Instance.RefreshPatchManagement(agent);
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Publie /patch-management/action/installUpdate pour la première update restant
        /// en attente chez l'agent.
        /// </summary>
        public void PublishNextUpdateToInstall(Guid agentIdentifier)
        {
            // Errors are logged and not rethrown. The Publish result is not checked, so an
            // undelivered message goes unnoticed here.
            try
            {
                using (var ctx = DaoContext.Create(false))
                {
                    var pmDao = ctx.Create<DaoPatchManagement>();
                    var update = pmDao.GetNextToInstall(agentIdentifier);
                    if (update != null)
                    {
                        // Sent without retain, with the update identifier JSON-serialized as a
                        // quoted Guid string.
                        Publish(update.Agent, "/patch-management/action/installUpdate", update.Update.Identifier, false);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Unable to publish next update to install for agent {agentIdentifier}", e);
            }
        }

        private void SetUpdateTaken(Guid agentIdentifier, Guid updateIdentifier)
        {
            using (var ctx = DaoContext.Create(false))
            {
                var agentDao = ctx.Create<DaoAgent>();
                var agent = agentDao.Get(agentIdentifier);
                if (agent != null)
                {
                    var pmDao = ctx.Create<DaoPatchManagement>();
                    var update = pmDao.Get(agent, updateIdentifier);
                    if (update != null)
                    {
                        // Only marks the update as taken; the next install is published after a
                        // status change.
                        update.Taken = true;
                        pmDao.Update(update);
                        ctx.TransactionCommitted += () =>
                        {
                            AsyncRequestEngine.Instance.RefreshPatchManagement(agent);
                        };
                    }
                }
            }
        }

        private void SetSearchStatus(Guid agentIdentifier, SearchStatus searchStatus)
        {            
            using (var ctx = DaoContext.Create(false))
            {
                var daoAgent = ctx.Create<DaoAgent>();
                var agent = daoAgent.Get(agentIdentifier);
                if (agent != null)
                {
                    // The next update is published after commit only when the patch management
                    // engine reports that it changed something.
                    if (PatchManagementEngine.Instance.UpdatePatchManagementAgentInformation(ctx.Transaction, agent, searchStatus))
                    {
                        ctx.TransactionCommitted += () => PublishNextUpdateToInstall(agentIdentifier);
                    }
                }
            }
        }

        private void SetRebootRequired(Guid agentIdentifier, bool rebootRequired)
        {
            using (var ctx = DaoContext.Create(false))
            {
                var agentDao = ctx.Create<DaoAgent>();
                var agent = agentDao.Get(agentIdentifier);
                // Writing only on a real change avoids refreshes when the same value is repeated.
                if (agent != null && agent.RebootRequired != rebootRequired)
                {
                    agent.RebootRequired = rebootRequired;
                    agentDao.Update(agent);

                    ctx.TransactionCommitted += () =>
                    {
                        var asyncRequestEngine = AsyncRequestEngine.Instance;
                        asyncRequestEngine.RefreshDeviceRebootRequired(agent.AgentIdentifier, rebootRequired);
                        asyncRequestEngine.RefreshDevicesList();
                    };
                }
            }
        }


        /// <summary>
        /// The agent is found by Guid when agentId parses as one, otherwise by hash. Any MqttState
        /// for a known agent cancels its hello timer, and unknown agents end with an empty commit.
        /// </summary>
        private void ChangeAgentState(string agentId, bool? mqttState)
        {
            var transaction = _daoFactory.CreateDaoTransaction();
            try
            {
                transaction.Begin();
                var agentDao = _daoFactory.CreateDaoAgent(transaction);
                var agent = Guid.TryParse(agentId, out var agentIdentifier) ? agentDao.Get(agentIdentifier) : agentDao.FindByHash(agentId);
                if (agent == null)
                {
                    transaction.Commit(_logger);
                    return;
                }
                CancelHelloMqttTimeout(agent.AgentIdentifier);
                var lastPulseDao = _daoFactory.CreateDaoLastPulse(transaction);
                var lastPulse = lastPulseDao.GetByAgentIdentifier(agent.AgentIdentifier);
                // Null (a will message) and false both count as disconnected.
                var isConnected = mqttState.HasValue && mqttState.Value;
                // Example: the pulse has MqttConnected false and IsOnline true, and false arrives,
                // so the row is updated to mark it offline. True arriving while MqttConnected is
                // already true changes nothing, even if IsOnline is false.
                bool updateLastPulse = lastPulse != null && (lastPulse.MqttConnected != isConnected || (!isConnected && lastPulse.IsOnline));
                if(updateLastPulse)
                {
                    LogAgentMqttStateChange(agent, mqttState);
                    lastPulse.IsOnline = isConnected;
                    lastPulse.MqttConnected = isConnected;
                    lastPulseDao.Update(lastPulse);

                    transaction.TransactionCommitted += () => AsyncRequestEngine.Instance.RefreshDevicesList();
                }
                if (!isConnected && updateLastPulse)
                {
                    // Raised before the commit, with the first eight characters of the Guid text,
                    // for example "3f2a1b4c". The search status reset joins the same transaction.
                    VncStopReceived?.Invoke($"{agent.AgentIdentifier}".Substring(0, 8));
                    PatchManagementEngine.Instance.UpdatePatchManagementAgentInformation(transaction, agent, SearchStatus.Unknown);
                }
                else if (updateLastPulse)
                {
                    // On reconnection the next pending update is published and patch management
                    // refreshed, but only after commit.
                    transaction.TransactionCommitted += () =>
                    {
                        PublishNextUpdateToInstall(agent.AgentIdentifier);
                        AsyncRequestEngine.Instance.RefreshPatchManagement(agent);
                    };
                }
                transaction.Commit(_logger);
            }
            catch (Exception ex)
            {
                _logger.Error("[agent:" + agentId + "] An error occurs while changing MQTT state", ex);
                transaction.Rollback();
            }
            finally
            {
                transaction.CloseSession();
            }
        }

        private void LogAgentMqttStateChange(AgentPoco agent, bool? mqttState)
        {
            // A null state comes from a will message and is logged as a warning; explicit states
            // are logged at debug level.
            if (!mqttState.HasValue)
            {
                _logger.Warn($"[agent:{agent.AgentIdentifier}] MQTT state updated by will message for agent: {agent.MachineName} ({agent.IpAddress})");
                return;
            }
            _logger.Debug($"[agent:{agent.AgentIdentifier}] MQTT state {(mqttState.Value ? "connected" : "disconnected")} updated for agent: {agent.MachineName} ({agent.IpAddress})");
        }

        private Task SubscribeToMqttTopicsAsync()
        {
            // Nine topic filters. "/VncEvents" is absolute; the others sit under the manager root,
            // with "+" matching any single device segment.
            string[] topicsList = new string[] {
                "/VncEvents",
                _mqttInfo.MqttRootTopic + "/proviewer",
                _mqttInfo.MqttRootTopic + "/devices/+/MqttState",
                _mqttInfo.MqttRootTopic + "/Settings/LongPulse",
                _mqttInfo.MqttRootTopic + "/devices/+/patch-management/searchStatus",
                _mqttInfo.MqttRootTopic + "/devices/+/patch-management/updateStatus",
                _mqttInfo.MqttRootTopic + "/devices/+/patch-management/updateTaken",
                _mqttInfo.MqttRootTopic + "/devices/+/patch-management/rebootRequired",
                _mqttInfo.MqttRootTopic + "/devices/+/CurrentUser"
            };

            var context = $"broker={_mqttInfo.SslEndPoint}; clientId={_mqttInfo.MqttClientId}; protocol={_clientMqtt.Options.ProtocolVersion}";
            // The context string only labels subscription log lines. The returned task is not
            // awaited by ClientMqtt_Connected.
            return _mqttSubscriptions.Start(topicsList, context);
        }

        /// <summary>
        /// Under the event lock it bumps the generation and starts subscriptions, so these cannot
        /// interleave with a disconnect or Stop. The connected actions then run on another task
        /// with the captured generation, and the callback returns at once.
        /// </summary>
        private Task ClientMqtt_Connected(MqttClientConnectedEventArgs e)
        {
            long generation;
            lock (_mqttEventLock)
            {
                if (_isStopping)
                {
                    return Task.CompletedTask;
                }
                generation = Interlocked.Increment(ref _mqttConnectionGeneration);
                try
                {
                    _logger.Info("Connection to broker MQTT successful");
                    SubscribeToMqttTopicsAsync();
                }
                catch (Exception exception)
                {
                    _logger.Error("Unable to start MQTT subscriptions after connection", exception);
                }
            }
            Task.Run(() => RunClientMqttConnectedActions(generation));
            return Task.CompletedTask;
        }

        /// <summary>
        /// The generation is rechecked before every action, so a newer connection or a disconnect
        /// stops the rest. Example: generation 3 is captured, a reconnect sets 4, and the loop
        /// returns before its next action.
        /// </summary>
        private void RunClientMqttConnectedActions(long generation)
        {
            try
            {
                Utils.SetThreadName($"MQTTEngine_Connected_{DateTime.Now:yyyy-MM-ddTHH:mm:ss}");
                foreach (var action in GetMqttConnectedActions())
                {
                    if (!IsCurrentMqttConnection(generation))
                    {
                        return;
                    }
                    action();
                }
            }
            catch (Exception exception)
            {
                _logger.Error("An error occurs while processing MQTT connected event", exception);
            }
        }

        /// <summary>
        /// Actions are produced lazily and share the longPulse and saveLongPulse locals, so their
        /// order matters: read the config, save it if needed, publish the short pulse, then publish
        /// the long pulse.
        /// </summary>
        private IEnumerable<Action> GetMqttConnectedActions()
        {
            yield return () => IssueType = MqttIssueType.None;
            yield return PublishManagerConnectedState;
            yield return UpdateDns;
            yield return UpdateP2PSettings;
            var longPulse = 3600 * 4; // 4H par défaut
            var saveLongPulse = false;
            // When GetConfig returns false, the value it supplied through the fallback, 14400 by
            // default, is written back by the next action.
            yield return () => saveLongPulse = !DaoManagerConfiguration.GetConfig("pulse_frequency_mqtt", out longPulse, value => 3600 * 4);
            yield return () => { if (saveLongPulse) { DaoManagerConfiguration.SaveConfig("pulse_frequency_mqtt", longPulse); } };
            // Replays the short pulse requested while disconnected; otherwise 120 seconds is
            // published as "00:02:00".
            yield return () => (DoUpdateShortPulse ?? new Action(() => UpdateShortPulse(120)))();
            yield return () => UpdateLongPulse(longPulse);
        }

        private void PublishManagerConnectedState()
        {
            // A retained "True" on the same topic as the will replaces the retained "False".
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(_mqttInfo.MqttRootTopic + "/MqttState")
                .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce)
                .WithPayload("True")
                .WithRetainFlag(true)
                .Build();
            // The publish task is not awaited; it completes on its own.
            _clientMqtt.PublishAsync(message);
        }

        /// <summary>
        /// True only while not stopping, the generation is unchanged and the client is connected.
        /// </summary>
        private bool IsCurrentMqttConnection(long generation)
        {
            return !_isStopping && Interlocked.Read(ref _mqttConnectionGeneration) == generation && _clientMqtt != null && _clientMqtt.IsConnected;
        }

        public void UpdateShortPulse(int pulse)
        {
            // When connected it publishes a retained JSON TimeSpan to the ShortPulse topic;
            // otherwise the request is stored. The stored action is kept after replay, so every
            // later connection republishes the same value.
            if (_clientMqtt != null && _clientMqtt.IsConnected)
            {
                string json = JsonConvert.SerializeObject(TimeSpan.FromSeconds(pulse));
                var UTF8Payload = Encoding.UTF8.GetBytes(json);

                var applicationMessage = new MqttApplicationMessageBuilder()
                .WithTopic(_mqttInfo.MqttRootTopic + "/Settings/ShortPulse")
                .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce)
                .WithPayload(UTF8Payload)
                .WithRetainFlag(true)
                .Build();
                _clientMqtt.PublishAsync(applicationMessage);
            }
            else
            {
                DoUpdateShortPulse = () => UpdateShortPulse(pulse);
            }
        }

        public void UpdateDns()
        {
            // Published only while connected and not remembered; the next connection publishes it
            // again through the connected actions.
            if (_clientMqtt != null && _clientMqtt.IsConnected)
            {
                var applicationMessage = new MqttApplicationMessageBuilder()
                .WithTopic(_mqttInfo.MqttRootTopic + "/DNS")
                .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce)
                .WithPayload(ManagerUtils.DnsAddress)
                .WithRetainFlag(true)
                .Build();
                _clientMqtt.PublishAsync(applicationMessage);
            }
        }

        private void UpdateP2PSettings()
        {
            bool status = default;
            int port = default;
            if (_clientMqtt != null && _clientMqtt.IsConnected)
            {
                // Defaults apply when the config lookup falls back: disabled and port 13500.
                DaoManagerConfiguration.GetConfig("FileTransfer.P2P.Status", out status, (value) => false);
                DaoManagerConfiguration.GetConfig("FileTransfer.P2P.Port", out port, (value) => 13500);

                // The payload is "status;port", for example "False;13500". Publish(string) adds
                // the root prefix and retains it.
                Publish(@"Settings/P2P_Config", $"{status};{port}", true);
            }
        }

        /// <summary>
        /// No connectivity check here; it relies on being called from the connected actions. For
        /// example 14400 seconds is sent as "04:00:00".
        /// </summary>
        private void UpdateLongPulse(int pulse)
        {
            string json = JsonConvert.SerializeObject(TimeSpan.FromSeconds(pulse));
            var UTF8Payload = Encoding.UTF8.GetBytes(json);

            var applicationMessage = new MqttApplicationMessageBuilder()
            .WithTopic(_mqttInfo.MqttRootTopic + "/Settings/LongPulse")
            .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce)
            .WithPayload(UTF8Payload)
            .WithRetainFlag(true)
            .Build();
            _clientMqtt.PublishAsync(applicationMessage);
        }

        /// <summary>
        /// Ignored while stopping or when the client is already connected again. Otherwise the
        /// current generation is captured, subscriptions are stopped under the event lock, and
        /// handling moves to a background task.
        /// </summary>
        private Task ClientMqtt_ConnectionLost(MqttClientDisconnectedEventArgs eventArgs)
        {
            long generation;
            lock (_mqttEventLock)
            {
                if (_isStopping)
                {
                    return Task.CompletedTask;
                }
                if (_clientMqtt != null && _clientMqtt.IsConnected)
                {
                    // An old MQTT.NET disconnected callback can be delayed after a fast reconnection.
                    _logger.Info("Ignore stale MQTT disconnect callback; client is already connected");
                    return Task.CompletedTask;
                }
                generation = Interlocked.Read(ref _mqttConnectionGeneration);
                _mqttSubscriptions.Stop("MQTT connection lost");
            }
            return Task.Run(() => ProcessMqttConnectionLost(eventArgs, generation));
        }

        private void ProcessMqttConnectionLost(MqttClientDisconnectedEventArgs eventArgs, long generation)
        {
            // A reconnection or stop since the callback makes this disconnect stale, so nothing is
            // done.
            if (!IsCurrentMqttDisconnection(generation))
            {
                return;
            }
            var now = $"{DateTime.Now:yyyy-MM-ddTHH:mm:ss}";
            TimeSpan? waitTime = null;
            try
            {
                // A client that never got connected is treated as refused: the issue becomes
                // ClientNotAuthorized and the retry waits one minute. A lost connection uses the
                // default five-second wait.
                if (!eventArgs.ClientWasConnected)
                {
                    Utils.SetThreadName("MQTTEngine_ConnectionRefused_" + now);
                    _logger.Error("Connection to broker MQTT refused");
                    IssueType = MqttIssueType.ClientNotAuthorized;
                    waitTime = TimeSpan.FromMinutes(1);
                }
                else
                {
                    Utils.SetThreadName("MQTTEngine_ConnectionLost_" + now);
                    _logger.Warn("Connection to broker MQTT lost");
                    IssueType = MqttIssueType.ClientDisconnected;
                    _logger.Warn($"Connection lost reason: {eventArgs.Reason}");
                    if (eventArgs.Exception != null)
                    {
                        _logger.Warn(eventArgs.Exception.Message);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("An error occurs while processing MQTT disconnected event", e);
            }
            finally
            {
                // A reconnect thread starts only if this disconnect is still current and, with a
                // local broker, that broker is running.
                if (IsCurrentMqttDisconnection(generation) && (_localBrokerManager == null || _localBrokerManager.IsRunning))
                {
                    ThreadManager.CreateThread<TimeSpan?>(ReconnectToBroker, "MQTTEngine_Reconnect_" + now, true).Start(waitTime, false);
                }
            }
        }

        private bool IsCurrentMqttDisconnection(long generation)
        {
            // Current means the same generation, not stopping, and no connected client.
            return !_isStopping && Interlocked.Read(ref _mqttConnectionGeneration) == generation && (_clientMqtt == null || !_clientMqtt.IsConnected);
        }

        /// <summary>
        /// 0 or 1, guarded by _mqttReconnectLock. The pending delay remembers the latest request
        /// that arrived while an attempt was running.
        /// </summary>
        private int _isReconnecting;
        private readonly object _mqttReconnectLock = new object();
        private TimeSpan? _pendingMqttReconnectDelay;

        /// <summary>
        /// Counted as an MQTT operation, like ConnectToBroker, so shutdown disposal waits for it.
        /// </summary>
        private void ReconnectToBroker(TimeSpan? waitTime = null)
        {
            if (!TryEnterMqttOperation())
            {
                return;
            }
            try
            {
                ReconnectToBrokerCore(waitTime);
            }
            finally
            {
                ExitMqttOperation();
            }
        }

        private void ReconnectToBrokerCore(TimeSpan? waitTime)
        {
            lock (_mqttReconnectLock)
            {
                // Only one attempt runs at a time. A later request overwrites the pending delay
                // and is handled when the current attempt finishes.
                if (_isReconnecting != 0)
                {
                    _pendingMqttReconnectDelay = waitTime ?? TimeSpan.FromSeconds(5);
                    _logger.Info("Reconnection already in progress, keep retry pending");
                    return;
                }
                _isReconnecting = 1;
            }
            try
            {
                waitTime ??= TimeSpan.FromSeconds(5);

                _logger.Info($"Wait {waitTime.Value.TotalSeconds} seconds before reconnecting");
                // The wait handle is set by Stop's cancellation, so shutdown ends the delay early
                // and no reconnect is tried.
                if (_shutdown.Token.WaitHandle.WaitOne(waitTime.Value))
                {
                    return;
                }
                _mqttConnectionLock.Wait(_shutdown.Token);
                try
                {
                    // Rechecked under the connection lock because a configuration change or
                    // another attempt may already have connected, or the local broker may have
                    // stopped.
                    if (_isStopping || _clientMqtt == null || _clientMqtt.IsConnected || (_localBrokerManager != null && !_localBrokerManager.IsRunning))
                    {
                        return;
                    }
                    // Only the Timeout is used, from the client's options or a default options
                    // object.
                    var credentials = _clientMqtt.Options ?? new MqttClientOptions();
                    ConnectWithTimeout(credentials.Timeout, token => _clientMqtt.ReconnectAsync(token), "reconnection");
                }
                finally
                {
                    _mqttConnectionLock.Release();
                }
            }
            catch (OperationCanceledException) when (_isStopping)
            {
                _logger.Info("Manager stopping, cancel MQTT reconnection");
            }
            catch (Exception e)
            {
                _logger.Error("Unable to reconnect to MQTT broker", e);
            }
            finally
            {
                CompleteMqttReconnect();
            }
        }

        /// <summary>
        /// Clears the in-progress flag and takes the pending delay under the lock, then starts at
        /// most one follow-up thread if still needed. Example: requests for 60 s and 5 s arrive
        /// during an attempt, so one follow-up runs after 5 s.
        /// </summary>
        private void CompleteMqttReconnect()
        {
            TimeSpan? pendingDelay;
            lock (_mqttReconnectLock)
            {
                _isReconnecting = 0;
                pendingDelay = _pendingMqttReconnectDelay;
                _pendingMqttReconnectDelay = null;
            }
            if (pendingDelay != null && !_isStopping && _clientMqtt != null && !_clientMqtt.IsConnected &&
                (_localBrokerManager == null || _localBrokerManager.IsRunning))
            {
                ThreadManager.CreateThread<TimeSpan?>(ReconnectToBroker, "MQTTEngine_Reconnect_Pending", true).Start(pendingDelay, false);
            }
        }

        private async Task<bool> PublishSync(string agentSyncTopic)
        {
            // Returns false without trying when the topic is blank or the client is not connected.
            if (string.IsNullOrWhiteSpace(agentSyncTopic) || _clientMqtt == null || !_clientMqtt.IsConnected)
            {
                return false;
            }

            try
            {
                var applicationMessage = new MqttApplicationMessageBuilder()
                    .WithTopic(_mqttInfo.MqttRootTopic + "/devices/" + agentSyncTopic + "/sync")
                    .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce)
                    .WithPayload("sync")
                    .Build();

                // Sends a non-retained QoS 0 "sync" to the device's sync topic and reports true
                // only for a Success reason code.
                return await _clientMqtt.PublishAsync(applicationMessage)
                    .ContinueWith(task => task.Result != null && task.Result.ReasonCode == MqttClientPublishReasonCode.Success);
            }
            catch (Exception e)
            {
                _logger.Error("Unable to publish sync to agent " + agentSyncTopic, e);
                return false;
            }
        }

        public bool PublishAgentSync(Version agentVersion, Guid agentIdentifier, string generatedHash = null)
        {
            if (agentVersion == default(Version) || agentIdentifier == Guid.Empty)
            {
                return false;
            }

            string agentSyncTopic = null;
            // Agents at or above the identity version are addressed by Guid and older ones by
            // generated hash; without either, nothing is sent.
            if (agentVersion >= GlobalManagerData.AgentIdentitySearchEngineBirthVersion)
            {
                agentSyncTopic = $"{agentIdentifier}";
            }
            else if (!string.IsNullOrWhiteSpace(generatedHash))
            {
                agentSyncTopic = generatedHash ?? "";
            }
            else
            {
                return false;
            }

            // Blocks the caller until the publish result is known.
            var published = PublishSync(agentSyncTopic).Result;
            if (!published)
            {
                _logger.Warn($"Unable to send sync to agent {agentIdentifier}: not valid data for version {agentVersion}");
            }
            return published;
        }

        public bool Publish(AgentPoco agent, string topic, bool retain = false)
        {
            return Publish<object>(agent, topic, null, retain);
        }

        public bool Publish<T>(AgentPoco agent, string topic, T payload, bool retain = false)
        {
            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }
            // An unparsable DeviceAgentVersion returns false without publishing.
            if (!Version.TryParse(agent.DeviceAgentVersion, out var agentVersion))
            {
                return false;
            }
            return Publish(agentVersion, agent.AgentIdentifier, topic, payload, agent.GeneratedHash, retain);
        }

        public bool Publish(Version version, Guid agentIdentifier, string topic, string generatedHash = null, bool retain = false)
        {
            return Publish<object>(version, agentIdentifier, topic, null, generatedHash, retain);
        }

        private bool Publish<T>(Version version, Guid agentIdentifier, string topic, T payload, string generatedHash = null, bool retain = false)
        {
            // One leading slash is removed. For example "/patch-management/action/installUpdate"
            // becomes "devices/<guid>/patch-management/action/installUpdate".
            if (topic.StartsWith("/"))
            {
                topic = topic.Substring(1);
            }
            if (version >= GlobalManagerData.AgentIdentitySearchEngineBirthVersion)
            {
                return Publish($"devices/{agentIdentifier}/{topic}", payload, retain);
            }
            if (!string.IsNullOrWhiteSpace(generatedHash))
            {
                return Publish($"devices/{generatedHash}/{topic}", payload, retain);
            }
            return false;
        }

        public bool Publish(string topic, bool retain = false)
        {
            return Publish<object>(topic, null, retain);
        }

        public bool Publish<T>(string topic, T payload, bool retain = false)
        {
            // Returns false without trying when the topic is blank or the client is not connected.
            if (string.IsNullOrWhiteSpace(topic) || _clientMqtt == null || !_clientMqtt.IsConnected)
            {
                // Optimize server scenario if the server is not connected
                return false;
            }
            try
            {
                byte[] UTF8Payload;
                if (payload == null)
                {
                    // A null payload is sent as an empty message. Enums and strings are sent as
                    // plain text, so an enum goes out as its name. Anything else is JSON, so a
                    // Guid goes out as a quoted string.
                    UTF8Payload = Array.Empty<byte>();
                }
                else if (typeof(T).IsEnum || payload is string)
                {
                    UTF8Payload = Encoding.UTF8.GetBytes($"{payload}");
                }
                else
                {
                    string json = JsonConvert.SerializeObject(payload);
                    UTF8Payload = Encoding.UTF8.GetBytes(json);
                }
                // The root topic and a slash are prefixed. Messages use QoS 0 with the caller's
                // retain flag.
                var applicationMessage = new MqttApplicationMessageBuilder()
                        .WithTopic(_mqttInfo.MqttRootTopic + "/" + topic)
                        .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce)
                        .WithPayload(UTF8Payload)
                        .WithRetainFlag(retain)
                        .Build();
                // Blocks until the publish finishes. It is true only on a Success reason code, and
                // failures throw into the catch, which returns false.
                return _clientMqtt.PublishAsync(applicationMessage)
                    .ContinueWith(task => task.Result != null && task.Result.ReasonCode == MqttClientPublishReasonCode.Success).Result;
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error("Unable to publish payload to topic " + topic, e);
                return false;
            }
        }

        public static void PopulateMetricsReport(MetricsReport report, ILogger logger)
        {
            try
            {
                if (_instance == null)
                {
                    return;
                }
                // Connectivity is always reported when an engine exists. The local flag and ports
                // are added only for a local broker configuration.
                report.MqttConnected = _instance._clientMqtt?.IsConnected ?? false;
                if (!(_instance._configuration is LocalBrokerConfiguration localBroker))
                {
                    return;
                }
                report.MqttIsLocal = true;
                // Ports are cast to ushort for the report.
                report.MqttSslPort = (ushort)localBroker.SslPort;
                report.MqttWssPort = (ushort)localBroker.WssPort;
            }
            catch (Exception ex)
            {
                logger.Error("Error populating metrics report with MQTT information", ex);
            }
        }
    }
}
