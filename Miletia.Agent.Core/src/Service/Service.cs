/*
 * Hosts the agent as a Windows service and maps service-control events onto the agent's lifetime.
 * OnStart queues StartAgentServiceWork on the thread pool. That method builds the AgentService
 * instance, starts it, and attaches the security, health and firewall observers to its pulse
 * engine. It then opens SessionEventQueue so session changes held since startup reach the agent.
 * OnStop, OnShutdown and a suspend all go through StopAgentService, which waits for the agent to
 * stop, and _resetEvent makes a start wait while a shutdown or suspend stop is still running. On
 * resume the start runs at once if the network is up, otherwise from NetworkAvailabilityChanged or
 * a 15 s poll.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Miletia.Adapter.Common;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Common.Windows;

namespace Miletia.Agent.Core.Service
{
    public abstract class Service : ServiceBase
    {
        private readonly ILogger _logger;
        /// <summary>
        /// StartAgentServiceWork throws this exact string and the exception filter in
        /// StartAgentService matches it, so both must keep using this field.
        /// </summary>
        private static readonly string ServiceAlreadyLaunchedMessage =
            OemConfiguration.AgentServiceName + " is already launched";
        private IAgentService _agentService;
        /// <summary>
        /// Created signalled, so the first start does not wait. StopAgentService resets it only for
        /// stops that must block a resume.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(true);
        private readonly SessionEventQueue _sessionEvents;
        private readonly NotificationTrayStartup _notificationTrayStartup;
        private readonly object _networkResumeLock = new object();
        private readonly object _networkAvailabilityChangedBindLock = new object();
        /// <summary>
        /// Poll started on resume when the network is still down. StopNetworkCheckTimer disposes
        /// it.
        /// </summary>
        private Timer _networkCheckTimer;
        private bool _resumeInProgress;
        /// <summary>
        /// Tracks the NetworkAvailabilityChanged subscription, so bind and unbind can be called
        /// repeatedly and the handler is never attached twice.
        /// </summary>
        private bool _networkAvailabilityChangedBound;

        /// <summary>
        /// One process with the agent name is tolerated. Only a second one counts as a duplicate
        /// launch.
        /// </summary>
        private bool ServiceAlreadyLaunched => Process.GetProcessesByName(OemConfiguration.AgentName).Length > 1;

        protected Service()
        {
            _logger = Logger.GetLogger(this);
            _sessionEvents = new SessionEventQueue(
                exception => _logger.Error("An error occurs while processing queued session event", exception));
            // With a 2 s interval and 30 attempts, tray polling gives up after about one minute,
            // and the exhausted callback only logs. The next session event that reaches
            // StartNotificationTray requests the tray again.
            _notificationTrayStartup = new NotificationTrayStartup(
                () =>
                {
                    Miletia.Common.Utils.Utils.SetThreadName("Miletia.Service.StartNotificationTray");
                    return UtilsWin.TryStartNotificationTray();
                },
                exception => _logger.Error("An error occurs while trying to start notification tray", exception),
                () => _logger.Warn("Notification tray startup retries exhausted; waiting for the next session event"),
                TimeSpan.FromSeconds(2),
                30);

            // These flags make the service controller deliver session-change, power and shutdown
            // notifications to the overrides below. Pause and continue are refused.
            CanHandleSessionChangeEvent = true;
            CanHandlePowerEvent = true;
            CanShutdown = true;
            CanPauseAndContinue = false;
        }

        protected override void OnStart(string[] args)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Miletia.Common.Utils.Utils.SetThreadName("Miletia.Service.OnStart");

            try
            {
                _logger.Info("OnStart event raised");
                if (args != null && args.Length > 0)
                {
                    _logger.Info("Service arguments: " + string.Join(", ", args));
                }

                // Sets the working directory to the folder of the running assembly so relative
                // paths resolve there. If that folder cannot be found, it falls back to the app
                // domain base directory.
                FileInfo assemblyFile = new FileInfo(Assembly.GetExecutingAssembly().Location);
                if (assemblyFile.Directory != null)
                {
                    var path = assemblyFile.Directory.FullName;
                    Directory.SetCurrentDirectory(path);
                    _logger.Info("Current directory has been set to: " + path);
                }
                else
                {
                    var currentDir = AppDomain.CurrentDomain.BaseDirectory;
                    Directory.SetCurrentDirectory(currentDir);
                    _logger.Warn("Unable to find assembly directory, current directory has been set to: " + currentDir);
                }
                // The first service argument, if any, is passed as the updater path.
                // StartAgentService returns at once because its work is queued on the thread pool.
                StartAgentService(args?.FirstOrDefault());
            }
            catch (Exception ex)
            {
                _logger.Fatal("An error occurs while processing OnStart event", ex);
                // On failure the agent is stopped and the exception rethrown, so the service
                // controller sees the start fail.
                StopAgentService(AgentStopReason.ServiceStartError);
                throw;
            }
            finally
            {
                sw.Stop();
                _logger.Info($"OnStart event took: {sw.Elapsed.TotalMilliseconds:F3}ms");
            }
        }

        /// <summary>
        /// Acts only when running as an administrator. It kills a leftover update process by name
        /// and, when a path was given, removes the updater from the bin folder. Errors are logged,
        /// never thrown.
        /// </summary>
        private void CleanPreviousUpdate(string updaterPath)
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(identity);
                if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    return;
                }

                UtilsFtpUpdate.KillPreviousUpdate(OemConfiguration.UpdateAchieverName, false);
                if (!string.IsNullOrWhiteSpace(updaterPath))
                {
                    Miletia.Adapter.Common.UpdateEngine.RemoveUpdaterFromBinFolder(updaterPath);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurs while cleaning previous update", ex);
            }
        }

        protected override void OnStop()
        {
            Stopwatch sw = Stopwatch.StartNew();
            Miletia.Common.Utils.Utils.SetThreadName("Miletia.Service.OnStop");
            // The exit code is 1 only when StopAgentService throws. Errors caught inside its own
            // try are logged, and the exit code stays 0.
            var exitCode = 0;

            try
            {
                _logger.Info("OnStop event raised");
                // avoidResume is false because the finally block below exits the process, so
                // _resetEvent is not reset here.
                StopAgentService(AgentStopReason.ServiceStop);
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurs while processing OnStop event", ex);
                exitCode = 1;
            }
            finally
            {
                sw.Stop();
                _logger.Info($"OnStop event took: {sw.Elapsed.TotalMilliseconds:F3}ms");
                // Explicitly terminate the process after cleanup: the entry path runs the agent on ThreadPool
                // threads, and a stray non-background thread would keep the process (and the service host) alive.
                Environment.Exit(exitCode);
            }
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Miletia.Common.Utils.Utils.SetThreadName($"Miletia.Service.On{powerStatus}");

            try
            {
                _logger.Info($"On{powerStatus} event raised");
                switch (powerStatus)
                {
                    case PowerBroadcastStatus.Suspend:
                        // Suspend blocks _resetEvent until the agent has fully stopped. A resume
                        // that arrives meanwhile waits in StartAgentServiceWork instead of
                        // starting over a running agent.
                        StopAgentService(AgentStopReason.Suspend, true);
                        break;
                    case PowerBroadcastStatus.ResumeSuspend:
                        if (NetworkInterface.GetIsNetworkAvailable())
                        {
                            _logger.Info("Network is available, resume service");
                            ResumeService();
                        }
                        else
                        {
                            _logger.Info("Network is not yet available, bind network up to resume service");
                            // Unbinding and then binding leaves exactly one subscription, even if
                            // an earlier resume left the handler attached.
                            UnbindNetworkAvailabilityEvent();
                            BindNetworkAvailabilityEvent();

                            // Disposes any timer from an earlier resume before the new one
                            // replaces the field.
                            StopNetworkCheckTimer();
                            TimeSpan checkInterval = TimeSpan.FromSeconds(15);
                            // The first check runs after 15 s, then every 15 s until ResumeService
                            // disposes the timer.
                            _networkCheckTimer = new Timer(_ => NetworkCheckTimerCallback(), null, checkInterval, checkInterval);
                            _logger.Info($"Network check timer started ({checkInterval.Seconds}s interval)");
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"An error occurs while processing On{powerStatus} event", ex);
            }
            finally
            {
                sw.Stop();
                _logger.Info($"On{powerStatus} event took: {sw.Elapsed.TotalMilliseconds:F3}ms");
            }

            // The base result is returned whatever happened above, since errors are only logged.
            return base.OnPowerEvent(powerStatus);
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs eventArgs)
        {
            // Network-down changes are ignored, and the handler stays bound until the network
            // comes up.
            if (!eventArgs.IsAvailable)
            {
                return;
            }

            // Unbinding before queuing means later availability changes do not queue further
            // resumes. ResumeService runs on a pool thread because it may block on _resetEvent and
            // on agent startup.
            UnbindNetworkAvailabilityEvent();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Miletia.Common.Utils.Utils.SetThreadName("OnNetworkAvailable_Event");
                ResumeService();
            });
        }

        private void StartAgentService(string updaterPath = null)
        {
            // The start runs on the thread pool so OnStart returns to the service controller
            // without waiting for the agent.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Miletia.Common.Utils.Utils.SetThreadName("Miletia.Service.Start");

                try
                {
                    StartAgentServiceWork();
                    // Runs only after a successful start. If StartAgentServiceWork throws, no
                    // cleanup happens.
                    CleanPreviousUpdate(updaterPath);
                }
                catch (InvalidOperationException ex) when (ex.Message == ServiceAlreadyLaunchedMessage)
                {
                    // A duplicate launch, recognized by its exact message, is logged as a warning
                    // rather than an error.
                    _logger.Warn(ex.Message);
                }
                catch (Exception ex)
                {
                    _logger.Error("An error occurs while starting agent service", ex);
                }
            });
        }

        private void ResumeService()
        {
            // Serializes resume attempts coming from the network event, the poll timer and the
            // direct resume path.
            lock (_networkResumeLock)
            {
                if (_resumeInProgress)
                {
                    _logger.Info("Resume sequence already in progress, skip.");
                    return;
                }

                _resumeInProgress = true;
                // Stops the poll once a resume begins, whichever path started it.
                StopNetworkCheckTimer();

                try
                {
                    StartAgentServiceWork();
                }
                catch (Exception ex)
                {
                    // Errors, including a duplicate launch, are logged here and the resume is not
                    // retried.
                    _logger.Error("An error occurs while resuming agent service", ex);
                }
                finally
                {
                    _resumeInProgress = false;
                }
            }
        }

        private void UnbindNetworkAvailabilityEvent()
        {
            lock (_networkAvailabilityChangedBindLock)
            {
                if (!_networkAvailabilityChangedBound)
                {
                    _logger.Info("Network availability event is not bound, skip unbind.");
                    return;
                }

                NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                _networkAvailabilityChangedBound = false;
                _logger.Info("Network availability event unbound");
            }
        }

        private void BindNetworkAvailabilityEvent()
        {
            lock (_networkAvailabilityChangedBindLock)
            {
                if (_networkAvailabilityChangedBound)
                {
                    _logger.Info("Network availability event is already bound, skip bind.");
                    return;
                }

                NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                _networkAvailabilityChangedBound = true;
                _logger.Info("Network availability event bound");
            }
        }

        /// <summary>
        /// This method takes no lock of its own. It is called from OnPowerEvent and from
        /// ResumeService while _networkResumeLock is held.
        /// </summary>
        private void StopNetworkCheckTimer()
        {
            if (_networkCheckTimer == null)
            {
                return;
            }

            _networkCheckTimer.Dispose();
            _networkCheckTimer = null;
            _logger.Info("Network check timer stopped");
        }

        private void NetworkCheckTimerCallback()
        {
            Miletia.Common.Utils.Utils.SetThreadName("Miletia.Service.OnCheckNetworkAvailability");

            try
            {
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    // Unbinding before queuing stops the event path from also queuing a resume for
                    // the same network-up. The timer keeps firing until ResumeService disposes it.
                    UnbindNetworkAvailabilityEvent();
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        Miletia.Common.Utils.Utils.SetThreadName("OnNetworkCheck_Event");
                        ResumeService();
                    });
                }
                else
                {
                    _logger.Info("Network is still not available, wait for next check");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error in NetworkCheckTimerCallback", ex);
            }
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Miletia.Common.Utils.Utils.SetThreadName($"Miletia.Service.On{changeDescription.Reason}");

            try
            {
                _logger.Info($"On{changeDescription.Reason} event raised");
                // Events are queued rather than handled here. Changes received before the agent is
                // ready wait in SessionEventQueue and run in order once SetReady is called.
                _sessionEvents.Enqueue(() => ProcessSessionChange(changeDescription));
            }
            catch (Exception ex)
            {
                _logger.Error($"An error occurs while processing On{changeDescription.Reason} event", ex);
            }
            finally
            {
                sw.Stop();
                _logger.Info($"On{changeDescription.Reason} event took: {sw.Elapsed.TotalMilliseconds:F3}ms");
            }
        }

        private void ProcessSessionChange(SessionChangeDescription changeDescription)
        {
            // Connect, logon and unlock start the tray and then notify the agent. Disconnect,
            // logoff and lock only notify the agent, and other reasons are ignored. This runs only
            // after SetReady, so _agentService is already set.
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.ConsoleConnect:
                case SessionChangeReason.RemoteConnect:
                case SessionChangeReason.SessionLogon:
                case SessionChangeReason.SessionUnlock:
                    StartNotificationTray();
                    _agentService.OnLoginEvent(changeDescription.SessionId, changeDescription.Reason);
                    break;

                case SessionChangeReason.ConsoleDisconnect:
                case SessionChangeReason.RemoteDisconnect:
                case SessionChangeReason.SessionLogoff:
                case SessionChangeReason.SessionLock:
                    _agentService.OnLogoffEvent(changeDescription.SessionId, changeDescription.Reason);
                    break;
            }
        }

        protected override void OnShutdown()
        {
            Stopwatch sw = Stopwatch.StartNew();
            Miletia.Common.Utils.Utils.SetThreadName("Miletia.Service.OnShutdown");

            try
            {
                _logger.Info("OnShutdown event raised");

                // Reset returns true when it succeeds. StopAgentService below resets the event
                // again and sets it in its finally block, so it ends signalled once the stop is
                // done.
                if (_resetEvent.Reset())
                {
                    _logger.Info("Service cannot be resumed for the moment");
                }

                StopAgentService(AgentStopReason.Shutdown, true);
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurs while processing OnShutdown event", ex);
            }
            finally
            {
                sw.Stop();
                _logger.Info($"OnShutdown event took: {sw.Elapsed.TotalMilliseconds:F3}ms");
            }
        }

        private void StopAgentService(AgentStopReason reason, bool avoidResume = false)
        {
            // Drop deferred session events before the agent service stops.
            _sessionEvents.Reset();
            // These two steps run before the try, even when no agent exists, and an exception from
            // them propagates to the caller.
            _notificationTrayStartup.Stop();

            try
            {
                if (avoidResume)
                {
                    // While the event is reset, StartAgentServiceWork blocks. The finally block
                    // sets it again even when stopping fails or there is no agent.
                    _resetEvent.Reset();
                    _logger.Info("Service resume is blocked until agent is fully stopped");
                }

                // With no agent, the finally block still logs and releases _resetEvent.
                if (_agentService == null)
                {
                    return;
                }

                _logger.Info($"Stop agent service requested by {reason}");
                if (reason == AgentStopReason.Shutdown)
                {
                    try
                    {
                        // Only a shutdown notifies the agent first. A failure there is logged as a
                        // warning and the stop continues.
                        _agentService.OnShutdownEvent();
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("Error during execute agent service shutdown event", ex);
                    }
                }
                // Soft stop: wait until the agent service is no longer running.
                _agentService.StopAgentService(reason);
                // Polls once a second with no timeout, so this call returns only when
                // AgentService.IsRunning turns false.
                while (AgentService.IsRunning)
                {
                    Thread.Sleep(1000);
                }

                // The plugin context is fully settled: release its static singleton.
                AgentService.ClearInstance();
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurs while stopping agent service", ex);
            }
            finally
            {
                _logger.Info("Agent is stopped");
                if (avoidResume)
                {
                    _resetEvent.Set();
                    _logger.Info("Service can now be resumed");
                }
            }
        }

        private void StartAgentServiceWork()
        {
            // A zero timeout tests the event without blocking, so the wait message is logged only
            // when a stop is actually in progress.
            if (!_resetEvent.WaitOne(0))
            {
                _logger.Info("Waiting for agent to be fully stopped before starting...");
                _resetEvent.WaitOne();
                _logger.Info("Agent is ready to start");
            }
            if (ServiceAlreadyLaunched)
            {
                // StartAgentService catches this by its message. When called from ResumeService,
                // it is logged there as an error.
                throw new InvalidOperationException(ServiceAlreadyLaunchedMessage);
            }

            var agentConfig = AgentConfiguration.LoadConfiguration();
            // The custom setup is applied to the loaded configuration before the agent instance is
            // created from it.
            agentConfig.FindAndApplyCustomSetup();

            _agentService = AgentService.CreateInstance(agentConfig);
            // The Windows agent's monitor adapter, and its security, health and firewall observers on
            // the agent pulse once it runs.
            var agent = (AgentService)_agentService;
            agent.AdapterMonitor = new Adapters.AdapterMonitorWindows(agent);
            // Patch management (Windows Update) waits for the agent's first API key, so it starts
            // with the adapters loaded and before the first hello.
            Miletia.PatchManagement.PatchManagementSupervisor.Initialize(_agentService);
            agent.PatchManagementStarted = true;
            _agentService.StartAgentService(); // unable to handle execution time (on Windows, the service needs at least to respond)
            // The observers are attached only after StartAgentService has been called on the
            // agent.
            agent.AgentPulseEngine.Attach(new Observers.SecurityObserver(agent, agent.AdapterCommon));
            agent.AgentPulseEngine.Attach(new Observers.HealthObserver(agent, agent.AdapterCommon));
            agent.AgentPulseEngine.Attach(new Observers.FirewallObserver(agent));

            // The tray request is queued behind any session events held so far. SetReady then runs
            // them all in order, normally on this thread.
            _sessionEvents.Enqueue(StartNotificationTray);
            _sessionEvents.SetReady();
        }

        private void StartNotificationTray()
        {
            // Requests go through NotificationTrayStartup, so repeated session events refill the
            // retry budget rather than starting parallel attempts.
            if (_agentService.AgentConfiguration.TrayEnabled)
            {
                _notificationTrayStartup.RequestStart();
            }
        }
    }
}
