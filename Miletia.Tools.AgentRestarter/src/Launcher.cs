/*
 * Runs the restart in two stages. A plain invocation relaunches its own assembly with "/detached"
 * and its own PID, then exits. The relaunched copy waits for that launcher to be gone and then
 * restarts the agent service through Restarter. Exit code 0 means success and 1 means failure, and
 * any unhandled exception is logged and also ends the process with 1.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using Miletia.Common.Logging;
using Miletia.Common.Utils;


namespace Miletia.Tools.AgentRestarter
{
    internal static class Launcher
    {
        private static readonly ILogger _logger = Logger.GetLogger(typeof(Launcher));
        /// <summary>
        /// Walks the collection from the start and returns the object at that zero-based position,
        /// or null when the index is negative or past the end; index 2, for example, returns the
        /// third object yielded.
        /// </summary>
        internal static ManagementBaseObject Get(this ManagementObjectCollection collection, Int32 index)
        {
            Int32 i = 0;
            foreach (ManagementBaseObject obj in collection) if (index == i++) return obj;
            return null;
        }


        /// <summary>
        /// The static constructor runs before Main, because Main is a static member, so the handler
        /// is hooked before any work starts.
        /// </summary>
        static Launcher() => AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs eventArgs)
        {
            Exception ex = eventArgs.ExceptionObject as Exception;
            if (eventArgs.IsTerminating) _logger.Fatal("Unhandled exception", ex);
            else _logger.Error("Unhandled exception", ex);
            // Exits with 1 even when the runtime reports the exception as non-terminating.
            Environment.Exit(1);
        }

        private static Int32 StartDetachedProcess()
        {
            Utils.SetThreadName("Start_Detached_Process");
            try
            {
                Assembly assembly = Assembly.GetAssembly(typeof(Restarter));
                _logger.Info("Starting detached process.");
                Int32 launcherPid;
                using (Process process = Process.GetCurrentProcess()) launcherPid = process.Id;
                // The child receives this process's PID so that its Main can wait for this
                // launcher to exit before touching the service.
                Process detachedProcess = Process.Start(assembly.Location, $"/detached {launcherPid}");
                if (detachedProcess == null) throw new InvalidOperationException("Unable to start detached process.");
                if (detachedProcess.HasExited) throw new InvalidOperationException("Detached process has been early exited.");
                _logger.Info($"Detached process has been started: {detachedProcess.Id}");
                return 0;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                return 1;
            }
        }


        private static void WaitForLauncherExit(Int32 launcherPid)
        {
            Process launcher;
            // GetProcessById throws ArgumentException when no process has that id, which means the
            // launcher has already exited and there is nothing to wait for.
            try { launcher = Process.GetProcessById(launcherPid); }
            catch (ArgumentException) { return; }
            using (launcher)
                if (!launcher.WaitForExit(10000))
                    throw new TimeoutException($"Launcher ({launcherPid}) did not exit within 10 seconds");
        }

        private static Int32 RestartAgentService()
        {
            Utils.SetThreadName("Restart_Agent_Service");
            Restarter restarter = new Restarter();
            return restarter.RestartAgentService() ? 0 : 1;
        }

        public static void Main(String[] commandLineArguments)
        {
            // log4net.config beside the program
            Logger.ConfigureBeside(Assembly.GetEntryAssembly());
            Int32 exitCode;
            if (commandLineArguments.Length == 0 || commandLineArguments[0] != "/detached")
                exitCode = StartDetachedProcess();
            else
            {
                // "/detached 1234" waits for PID 1234 and "/detached" alone skips the wait, while
                // "/detached abc", "/detached 0" or three arguments throw and end through the
                // unhandled-exception handler with code 1.
                if (commandLineArguments.Length == 2 && Int32.TryParse(commandLineArguments[1], out Int32 launcherPid) && launcherPid > 0) WaitForLauncherExit(launcherPid);
                else if (commandLineArguments.Length != 1) throw new ArgumentException("Expected /detached followed by an optional launcher PID");
                exitCode = RestartAgentService();
            }
            Environment.Exit(exitCode);
        }
    }
}
