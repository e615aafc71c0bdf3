/*
 * Each time its trigger fires, this scheduled job makes sure the Windows Update service is
 * running, has the supervisor process update history and then Windows updates, and logs how long
 * each step took. InitializeJob runs first, outside the lock. It starts the service or waits for
 * it according to the status read at fire time, stores any failure in InitializationException and
 * rethrows it, and always signals the supervisor's reset event. The search then runs under a
 * static lock while _isSearchingUpdates, exposed by IsRunning, is set.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using Miletia.Common.Logging;
using Miletia.Common.PatchManagement;
using Miletia.Engine.Scheduler;

namespace Miletia.PatchManagement
{
    internal sealed class CheckUpdatesJob : Job
    {
        internal CheckUpdatesJob(IPatchManagementSupervisor supervisor) : base("Windows Update updates checker")
        {
            _logger = Logger.GetLogger(this);
            _supervisor = supervisor ?? throw new ArgumentNullException(nameof(supervisor));
            _isSearchingUpdates = false;
        }

        internal Exception InitializationException { get; private set; }

        public bool IsRunning => _isSearchingUpdates;

        protected override void OnTriggerFired(DateTimeOffset jobFireTime)
        {
            // Read once, before any start attempt, so the finally block can tell whether the
            // service was stopped when the job fired.
            ServiceControllerStatus serviceControllerStatus = _supervisor.WindowsUpdateServiceStatus;

            // The same limit is used to start or wait for the service and later to stop it.
            TimeSpan serviceTimeout = TimeSpan.FromSeconds(60d);

            // If this throws, nothing below runs, so neither the service stop nor
            // SendWindowsUpdateInfo happens for this firing.
            InitializeJob(serviceControllerStatus, serviceTimeout);

            lock (_isSearchingUpdatesLocker)
            {

            // Stays null on success; otherwise it carries the failure to SendWindowsUpdateInfo in
            // the finally block.
            Exception exception = null;
            try
            {
                _isSearchingUpdates = true;
                var stopwatch = Stopwatch.StartNew();
                bool historyUpdateResult = _supervisor.UpdateHistory(jobFireTime.UtcDateTime);
                stopwatch.Stop();
                TimeSpan ts = stopwatch.Elapsed;
                _logger.Info($"History processed with {(historyUpdateResult ? "success" : "failure")} in {ts.TotalMinutes:#0} minutes and {ts.Seconds} seconds");

                stopwatch.Restart();
                bool windowsUpdateResult = _supervisor.UpdateWindowsUpdates(jobFireTime.UtcDateTime);
                stopwatch.Stop();
                ts = stopwatch.Elapsed;
                _logger.Info($"Windows Updates processed with {(windowsUpdateResult ? "success" : "failure")} in {ts.TotalMinutes:#0} minutes and {ts.Seconds} seconds");
            }
            catch (Exception ex)
            {
                exception = ex;
                throw ex;
            }
            finally
            {
                _isSearchingUpdates = false;

                // For example, if the service was Stopped at fire time, InitializeJob started it
                // and it is stopped again here; if it was Running, it is left running.
                if (serviceControllerStatus == ServiceControllerStatus.Stopped)
                {
                    _logger.Info("The Windows Update service was started when the job was fired, stop it.");
                    _supervisor.StopWindowsUpdateService(serviceTimeout);
                }

                _supervisor.SendWindowsUpdateInfo(DateTime.UtcNow, exception);
            }
            }
        }

        private void InitializeJob(ServiceControllerStatus serviceStatus, TimeSpan timeout)
        {
            try
            {
                // Cleared on each firing so the property only describes the latest initialization.
                InitializationException = null;

                switch (serviceStatus)
                {
                    case ServiceControllerStatus.Stopped:
                        _logger.Info("The Windows Update service is not running, trying to start it.");
                        _supervisor.StartWindowsUpdateService(timeout);
                        break;

                    case ServiceControllerStatus.StartPending:
                        _logger.Info("The Windows Update service is starting, wait the end of starting.");
                        _supervisor.WaitWindowsUpdateService(timeout);
                        break;

                    case ServiceControllerStatus.Running:
                        _logger.Info("Service is already running, nothing to do.");
                        break;

                    // Any other status, such as StopPending or Paused, aborts with the status name
                    // in the exception.
                    default:
                        throw new PatchManagementException(PatchManagementExceptionCodes.ErrorWhileInitialization, serviceStatus.ToString());
                }

                // The status is read again so the job continues only when the service has actually
                // reached Running.
                if (_supervisor.WindowsUpdateServiceStatus != ServiceControllerStatus.Running)
                {
                    throw new PatchManagementException(PatchManagementExceptionCodes.ServiceNotRunning);
                }

                // This check runs before the lock is taken, so an overlapping firing fails here
                // instead of waiting for the lock.
                if (_isSearchingUpdates)
                {
                    throw new PatchManagementException(PatchManagementExceptionCodes.PreviousProcessIsRunning);
                }
            }
            catch (Exception ex)
            {
                InitializationException = ex;
                throw;
            }
            finally
            {
                (_supervisor as PatchManagementSupervisor)?.CheckUpdatesResetEvent?.Set();
            }
        }

        /// <summary>
        /// Being static, it serializes searches across all instances of this job.
        /// </summary>
        private static readonly object _isSearchingUpdatesLocker = new object();
        private readonly IPatchManagementSupervisor _supervisor;
        private bool _isSearchingUpdates;
        private readonly ILogger _logger;
    }
}
