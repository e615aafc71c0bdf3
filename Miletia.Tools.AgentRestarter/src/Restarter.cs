/*
 * Restarts the agent Windows service named by OemConfiguration, and a global named mutex keeps one
 * restarter at a time. It captures the running service process and refuses to go on if the
 * restarter descends from it. It then asks the service to stop for up to a minute and kills the
 * captured process if needed, retrying every two minutes until it has exited. Next it starts the
 * service in a loop: it watches checkpoint progress while StartPending, kills a stalled start, and
 * retries every two minutes until the service is still Running five seconds after startup. Waits
 * and elapsed time go through injectable delegates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using Miletia.Common;
using Miletia.Common.Logging;

namespace Miletia.Tools.AgentRestarter
{
    internal class Restarter
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Every wait in the class goes through this delegate; by default it blocks the calling
        /// thread.
        /// </summary>
        private readonly Action<TimeSpan> _delay;
        /// <summary>
        /// Monotonic time since construction; WaitForStartup uses it for its deadlines.
        /// </summary>
        private readonly Func<TimeSpan> _elapsed;

        internal Restarter(Action<TimeSpan> delay = null, Func<TimeSpan> elapsed = null)
        {
            _logger = Logger.GetLogger(typeof(Launcher));
            _delay = delay ?? (duration => Thread.Sleep(duration));
            Stopwatch timer = Stopwatch.StartNew();
            _elapsed = elapsed ?? (() => timer.Elapsed);
        }

        /// <summary>
        /// Returns true also when another restarter holds the mutex, leaving the restart to that
        /// instance, so false comes only from a failed core restart.
        /// </summary>
        public Boolean RestartAgentService()
        {
            // The "Global\" prefix places the mutex in the machine-wide namespace, so restarters
            // in different sessions see the same one.
            String mutexName = "Global\\" + OemConfiguration.AgentServiceName + ".AgentRestarter";
            using (Mutex restarterMutex = new Mutex(false, mutexName))
            {
                Boolean restarterIsUnique;
                // WaitOne(0) tests ownership without blocking. AbandonedMutexException means a
                // previous owner ended without releasing it, and ownership then passes to this
                // thread, so this instance counts as unique.
                try { restarterIsUnique = restarterMutex.WaitOne(0); }
                catch (AbandonedMutexException) { restarterIsUnique = true; }
                if (!restarterIsUnique)
                {
                    _logger.Info("Another restarter is already handling this agent service");
                    return true;
                }
                // The mutex is owned in both the acquired and the abandoned case, so it can be
                // released after the core returns or throws.
                try { return RestartAgentServiceCore(); }
                finally { restarterMutex.ReleaseMutex(); }
            }
        }

        private Boolean RestartAgentServiceCore()
        {
            // Any exception from lookup, capture, the ancestry check or stopping is logged and
            // becomes false.
            try
            {
                String serviceName = OemConfiguration.AgentServiceName;
                _logger.Info("Trying to restart the " + serviceName + " service");
                using (ServiceController service = GetService(serviceName))
                {
                    using (Process originalProcess = CaptureInitialServiceProcess(service))
                    {
                        // Null means the service was already Stopped, so the stop phase is skipped
                        // and only startup runs.
                        if (originalProcess != null)
                        {
                            // Stops the restarter from killing a process it descends from, which
                            // would end the restarter itself.
                            CheckNotAgentSubProcess(originalProcess.Id);
                            StopServiceWithRetries(service, originalProcess);
                        }
                    }
                    if (!StartServiceWithRetries(service))
                        return false;
                    _logger.Info("Service " + service.ServiceName + " has been successfully started");
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
        }

        private Process CaptureInitialServiceProcess(ServiceController service)
        {
            // Makes three attempts five seconds apart, and a service found Stopped at any point
            // yields null instead of an error.
            for (Int32 attempt = 1; attempt <= 3; attempt++)
            {
                Process process = null;
                try
                {
                    service.Refresh();
                    if (service.Status == ServiceControllerStatus.Stopped) return null;
                    process = GetServiceProcess(service);
                    // Reading Handle makes the Process object open a handle now, so later
                    // HasExited, Kill and WaitForExit calls refer to this exact process instance.
                    IntPtr processHandle = process.Handle;
                    if (process.HasExited) throw new InvalidOperationException("Agent process exited during capture");
                    return process;
                }
                catch (Exception ex)
                {
                    process?.Dispose();
                    service.Refresh();
                    if (service.Status == ServiceControllerStatus.Stopped) return null;
                    // On the third failure the last exception is kept as the inner exception.
                    if (attempt == 3) throw new InvalidOperationException("Unable to capture the agent process after three attempts", ex);
                    _logger.Warn($"Agent process capture failed; retrying in five seconds: {ex}");
                    _delay(TimeSpan.FromSeconds(5));
                }
            }
            throw new InvalidOperationException("Unable to capture the agent process");
        }

        private void StopServiceWithRetries(ServiceController service, Process originalProcess)
        {
            // StopService's result is ignored and a timeout is only logged, because the loop below
            // judges success by the captured process and not by the service status.
            if (!originalProcess.HasExited)
            {
                try { StopService(service, TimeSpan.FromMinutes(1)); }
                catch (Exception ex) { _logger.Warn($"Graceful shutdown failed; terminating the original agent process: {ex}"); }
            }

            // Leaves only once the captured process has exited, with no limit on attempts, so an
            // agent that reports Stopped but keeps running is still killed.
            while (!originalProcess.HasExited)
            {
                try
                {
                    TerminateServiceProcess(originalProcess);
                    if (originalProcess.HasExited) break;
                }
                catch (Exception ex) { _logger.Warn($"Unable to stop the original agent process ({originalProcess.Id}): {ex}"); }

                _logger.Info("Waiting 120 seconds before retrying service shutdown");
                _delay(TimeSpan.FromMinutes(2));
            }
            service.Refresh();
        }

        private void TerminateServiceProcess(Process process)
        {
            // Kill failures are swallowed only when the process has exited meanwhile; any other
            // failure propagates to the caller's retry loop.
            if (process.HasExited) return;
            _logger.Warn($"Terminating agent service process ({process.Id})");
            try { process.Kill(); }
            catch (InvalidOperationException) when (process.HasExited) { }
            catch (Win32Exception) when (process.HasExited) { }
            // After Kill, the process gets 30 seconds to disappear before this throws
            // System.TimeoutException.
            if (!process.WaitForExit(30000)) throw new System.TimeoutException($"Agent service process ({process.Id}) did not exit within 30 seconds after termination");
        }

        private Process GetServiceProcess(ServiceController service)
        {
            _logger.Info("Try to retrieve the process of the service " + service.ServiceName);
            ManagementScope managementScope = new ManagementScope(@"\root\cimv2");
            // Escapes backslash and single quote for the WQL string literal, so a name a\b is
            // queried as 'a\\b'.
            String escapedServiceName = service.ServiceName.Replace("\\", "\\\\").Replace("'", "\\'");
            ObjectQuery objectQuery = new SelectQuery
            {
                ClassName = "WIN32_SERVICE",
                SelectedProperties = new System.Collections.Specialized.StringCollection { "PROCESSID" },
                Condition = "NAME = '" + escapedServiceName + "'"
            };
            ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(managementScope, objectQuery);
            ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();
            UInt32 servicePid;
            // Requires exactly one matching service with a UInt32 process id; anything else
            // throws.
            if (managementObjectCollection.Count == 1 && managementObjectCollection.Get(0) is ManagementObject objectPid && objectPid["PROCESSID"] is UInt32 pid) servicePid = pid;
            else throw new InvalidOperationException("Unable to find the process id of the service named \"" + service.ServiceName + "\"");
            _logger.Info($"PID of the service named {service.ServiceName} found => {servicePid}");
            // Throws ArgumentException when the process has already gone, which
            // CaptureInitialServiceProcess catches and retries.
            return Process.GetProcessById((Int32)servicePid);
        }

        private Boolean StartServiceWithRetries(ServiceController service)
        {
            // Returns only on success: both a false result and an exception lead to a two-minute
            // wait and another attempt.
            while (true)
            {
                try
                {
                    if (TryStartService(service)) return true;
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Unable to keep service {service.ServiceName} running: {ex}");
                }
                _logger.Info("Waiting 120 seconds before retrying service startup");
                _delay(TimeSpan.FromMinutes(2));
            }
        }

        private Boolean TryStartService(ServiceController service)
        {
            service.Refresh();
            _logger.Info($"Trying to start service {service.ServiceName}, current status: {service.Status}");

            // A service still StopPending gets 30 seconds to reach Stopped before it is treated as
            // stalled.
            if (service.Status == ServiceControllerStatus.StopPending)
            {
                try { service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); }
                catch (System.ServiceProcess.TimeoutException)
                {
                    StopStalledService(service);
                    // Rethrown after the stall is cleared, so StartServiceWithRetries logs it and
                    // retries.
                    throw;
                }
                service.Refresh();
            }
            // Start is only issued from Stopped; a service already Running or StartPending goes
            // straight to the wait.
            if (service.Status == ServiceControllerStatus.Stopped) service.Start();

            try { WaitForStartup(service); }
            catch (System.TimeoutException)
            {
                StopStalledService(service);
                throw;
            }

            // The five-second pause checks that the service stays Running and does not fail right
            // after startup.
            _delay(TimeSpan.FromSeconds(5));
            service.Refresh();
            if (service.Status == ServiceControllerStatus.Running) return true;
            _logger.Warn($"Service {service.ServiceName} did not remain running; current status: {service.Status}");
            return false;
        }

        /// <summary>
        /// Returns on Running and throws on any state other than StartPending. It times out after
        /// five minutes in total, or when the checkpoint has not risen within the wait hint, which
        /// is floored at 60 seconds. For example, a wait hint of 30000 ms allows 60 s without
        /// progress and a hint of 120000 ms allows 120 s.
        /// </summary>
        private void WaitForStartup(ServiceController service)
        {
            TimeSpan deadline = _elapsed() + TimeSpan.FromMinutes(5);
            TimeSpan lastProgress = _elapsed();
            // Starting at 0 makes the first nonzero checkpoint count as progress.
            UInt32 lastCheckPoint = 0;

            while (true)
            {
                service.Refresh();
                if (service.Status == ServiceControllerStatus.Running) return;
                if (service.Status != ServiceControllerStatus.StartPending)
                    throw new InvalidOperationException($"Service startup ended with status {service.Status}");

                ServiceProgress progress = ServiceStatusReader.Get(service);
                // Only a strictly higher checkpoint resets the progress clock; a checkpoint that
                // drops back does not.
                if (progress.CheckPoint > lastCheckPoint)
                {
                    lastCheckPoint = progress.CheckPoint;
                    lastProgress = _elapsed();
                }

                TimeSpan waitHint = TimeSpan.FromMilliseconds(Math.Max(60000, progress.WaitHint));
                if (_elapsed() >= deadline || _elapsed() - lastProgress >= waitHint)
                    throw new System.TimeoutException($"Service {service.ServiceName} startup is stalled (checkpoint {progress.CheckPoint}, wait hint {progress.WaitHint} ms) or exceeded five minutes");
                _delay(TimeSpan.FromSeconds(5));
            }
        }

        private void StopStalledService(ServiceController service)
        {
            service.Refresh();
            // A service that has settled as Stopped or Running needs no action.
            if (service.Status == ServiceControllerStatus.Stopped || service.Status == ServiceControllerStatus.Running) return;
            using (Process stalledProcess = GetServiceProcess(service))
            {
                // The handle is taken before stopping, so the kill below targets this instance
                // even after the service has let go of it.
                IntPtr stalledProcessHandle = stalledProcess.Handle;
                CheckNotAgentSubProcess(stalledProcess.Id);
                try { StopService(service, TimeSpan.FromMinutes(1)); }
                catch (System.ServiceProcess.TimeoutException ex) { _logger.Warn(ex.Message); }
                catch (InvalidOperationException ex) { _logger.Warn("Service cannot accept Stop during startup: " + ex.Message); }
                // Runs even after a successful stop; TerminateServiceProcess returns at once if
                // the process has already exited.
                TerminateServiceProcess(stalledProcess);
            }
        }

        private Boolean StopService(ServiceController service, TimeSpan timeout = default(TimeSpan))
        {
            service.Refresh();

            // Stop is only sent when the service is not already stopping or stopped, and the wait
            // below covers both cases.
            if (service.Status != ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.StopPending)
                service.Stop();

            _logger.Info($"Performing service {service.ServiceName} stop, waiting status is stopped while {timeout.TotalSeconds} seconds");

            // Throws System.ServiceProcess.TimeoutException if Stopped is not reached within the
            // timeout.
            service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            service.Refresh();

            return service.Status == ServiceControllerStatus.Stopped;
        }

        private ServiceController GetService(String serviceName)
        {
            // The name match ignores case; SingleOrDefault throws if several services match and
            // gives null if none do.
            ServiceController service = ServiceController.GetServices().SingleOrDefault(x => x.ServiceName.Equals(serviceName, StringComparison.InvariantCultureIgnoreCase));
            if (service == null) throw new InvalidOperationException("Unable to find the service named \"" + serviceName + "\"");
            _logger.Info($"Service named {service.ServiceName} found, service status: {service.Status}");
            return service;
        }
        /// <summary>
        /// Check if current process is not a sub process of the service with the specified pid.
        /// </summary>
        /// <param name="agentServicePid">Service pid.</param>
        private void CheckNotAgentSubProcess(Int32 agentServicePid)
        {
            // Walks upward from the current PID through the snapshot's parent map until PID 0 or a
            // PID missing from the map. For example, with a chain 500 → 400 → 300 and agent PID
            // 300, the check throws at the second step.
            Dictionary<Int32, Int32> processParents = ProcessSnapshot.GetParents();
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                Int32 currentPid = currentProcess.Id;
                if (!processParents.ContainsKey(currentPid)) throw new InvalidOperationException("Current restarter process is missing from the process snapshot");
                HashSet<Int32> visitedProcesses = new HashSet<Int32>();
                while (currentPid != 0 && processParents.TryGetValue(currentPid, out Int32 parentPid))
                {
                    // The visited set stops the walk from looping forever when the parent chain in
                    // the snapshot leads back to a PID already seen.
                    if (!visitedProcesses.Add(currentPid)) throw new InvalidOperationException("Cycle detected while checking agent service process ancestry");
                    _logger.Info($"Parent process of ({currentPid}) => {parentPid}");
                    if (parentPid == agentServicePid) throw new InvalidOperationException("Unable to restart the \"" + OemConfiguration.AgentServiceName + "\" service by calling this tool from itself.");
                    currentPid = parentPid;
                }
            }
            _logger.Info("Current process is not a descendant of the service " + OemConfiguration.AgentServiceName);
        }

    }

}
