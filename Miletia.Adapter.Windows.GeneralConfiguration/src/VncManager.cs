/*
 * Coordinates a VNC proxy session around the proViewer service and an external agent connector
 * process. MakeProViewerServiceReady stops other VNC services through VncAdapter and records them
 * in a shared list. StopVncProxyAction later stops proViewer, kills the connector, and drains that
 * list by restarting the services that still exist. StartAgentConnector launches the connector
 * with its connection arguments, waits for it to print "Step1", checks the port, and turns nonzero
 * exit codes into LocalizedException. The explicit interface members forward to private methods or
 * straight to the adapters.
 */
namespace Miletia.Adapter.Windows.GeneralConfiguration
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net.Sockets;
    using System.ServiceProcess;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Miletia.Adapter.Windows.GeneralConfiguration.Miscellaneous;
    using Miletia.Common;
    using Miletia.Common.Logging;
    using Miletia.Common.Utils;
    using Miletia.Common.Windows;

    public class VncManager : IVncManager
    {
        private readonly ILogger _logger;

        private readonly ProViewerAdapter _proViewerAdapter;

        private readonly VncAdapter _vncAdapter;

        /// <summary>
        /// Holds the services stopped by MakeProViewerServiceReady until StopVncProxyAction
        /// restarts and removes them.
        /// </summary>
        private readonly List<ServiceController> _externalVncServicesToRestart;

        /// <summary>
        /// Replaced on each StartAgentConnector call, and set from the output handler's thread when
        /// the connector prints "Step1".
        /// </summary>
        private ManualResetEvent _waitForStep1FromConsole;

        public VncManager()
        {
            _logger = Logger.GetLogger(this);

            _externalVncServicesToRestart = new List<ServiceController>();

            _proViewerAdapter = new ProViewerAdapter();
            _vncAdapter = new VncAdapter();
        }

        void IVncManager.ReloadVncServices()
        {
            ReloadVncServices();
        }

        private void ReloadVncServices()
        {
            _proViewerAdapter.ReloadService();
            _vncAdapter.ReloadVncServices();
        }

        void IVncManager.StopVncProxyAction()
        {
            StopVncProxyAction();
        }

        private void StopVncProxyAction()
        {
            _proViewerAdapter.Stop();
            _logger.Info("Kill the agent connector");
            KillAgentConnectorProcess();
            if (_externalVncServicesToRestart.Count <= 0)
            {
                return;
            }

            // Iterating over a ToList copy lets the loop remove items from the field list without
            // invalidating the enumerator. Each service is removed whether or not it still exists,
            // so a vanished service is dropped without a restart attempt.
            foreach (var service in _externalVncServicesToRestart.ToList())
            {
                if (UtilsWin.GetService(service.ServiceName) != null)
                {
                    _logger.Info("Restart external VNC service: " + service.ServiceName);
                    UtilsWin.StartService(service);
                }

                _externalVncServicesToRestart.Remove(service);
            }
        }

        void IVncManager.CheckRemoteConnection(string serverUrl, int port)
        {
            CheckRemoteConnection(serverUrl, port, TimeSpan.FromSeconds(30));
        }

        private void CheckRemoteConnection(string serverUrl, int port, TimeSpan timeout)
        {
            try
            {
                NetworkTools.CheckRemoteConnection(serverUrl, port, timeout);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                // Only timeouts are translated; other socket errors propagate unchanged.
                throw new LocalizedException(6299655, serverUrl, port);
            }
        }

        void IVncManager.StartAgentConnector(string managerName, int port, string repeaterId, string serverUrl, int localPort)
        {
            StartAgentConnector(managerName, port, repeaterId, serverUrl, localPort);
        }

        private void StartAgentConnector(string managerName, int port, string repeaterId, string serverUrl, int localPort)
        {
            // Any running connector is killed first, so the new one does not run alongside an
            // older instance.
            KillAgentConnectorProcess();
            _logger.Info("Start Agent connector");
            var agentConnectorProcess = CreateAgentConnectorProcess(managerName, port, repeaterId, serverUrl, localPort);
            // Created before the process starts, so a "Step1" printed at once still finds it.
            _waitForStep1FromConsole = new ManualResetEvent(false);
            if (agentConnectorProcess.Start())
            {
                agentConnectorProcess.BeginOutputReadLine();
            }
            else
            {
                throw new LocalizedException(6299653);
            }

            if (!agentConnectorProcess.HasExited)
            {
                _logger.Info("Wait for event Step1 from agent connector");
                // The wait result is ignored. After "Step1" or five minutes, whichever comes
                // first, the port check alone decides success, and a failed check kills the
                // connector before throwing.
                _waitForStep1FromConsole.WaitOne(TimeSpan.FromMinutes(5));
                if (!Utils.PortIsConnected(port, "Agent connector"))
                {
                    KillAgentConnectorProcess();
                    throw new LocalizedException(6299654);
                }
            }

            // Also reached when the process ended before the wait. An exit code of 0, or a process
            // that is still running, counts as success.
            if (agentConnectorProcess.HasExited && agentConnectorProcess.ExitCode != 0)
            {
                switch (agentConnectorProcess.ExitCode)
                {
                    case 1:
                        throw new LocalizedException(6295567);
                    case 2:
                        // Only code 2 carries data, the server URL and manager port, e.g. port
                        // 5500 yields "<serverUrl>:5500".
                        throw new LocalizedException(6295571, string.Format("{0}:{1}", serverUrl, port));
                    case 3:
                        throw new LocalizedException(6295572);
                    case 4:
                        throw new LocalizedException(6295573);
                    case 5:
                        throw new LocalizedException(6295574);
                    case 6:
                        throw new LocalizedException(6295575);
                    default:
                        throw new LocalizedException(6295576);
                }
            }

            _logger.Info("Start Agent connector is successful");
        }

        void IVncManager.MakeProViewerServiceReady()
        {
            MakeProViewerServiceReady();
        }

        private void MakeProViewerServiceReady()
        {
            // Checked before anything is stopped, so without proViewer no external VNC service is
            // stopped or recorded.
            if (!_proViewerAdapter.ServiceAvailable)
            {
                throw new LocalizedException(6299650);
            }
            _logger.Info("Make proViewer service ready");
            _vncAdapter.StopServices(out var servicesToRestart);
            _externalVncServicesToRestart.AddRange(servicesToRestart);
            _proViewerAdapter.MakeServiceReady();
        }

        void IVncManager.ConfigureProViewerService(string repeaterId, string managerIp, int port)
        {
            _proViewerAdapter.ConfigureService(repeaterId, managerIp, port);
        }

        private Process CreateAgentConnectorProcess(string managerName, int managerPort, string repeaterId, string serverUrl, int localPort)
        {
            var fileName = OemConfiguration.AgentConnectorName + ".exe";
            // Arguments go in this order: loopback address, local port, server URL, manager port,
            // manager name and repeater ID. "ID:" is prefixed to the repeater ID unless already
            // present, e.g. "1234" becomes "ID:1234" while "ID:1234" stays as is.
            var arguments = string.Join(" ", new[]
            {
                "127.0.0.1",
                localPort.ToString(),
                QuoteArgument(serverUrl),
                managerPort.ToString(),
                QuoteArgument(managerName),
                QuoteArgument(repeaterId.StartsWith("ID:") ? repeaterId : "ID:" + repeaterId)
            });
            // Standard output can be redirected only with UseShellExecute false, and that redirect
            // is what feeds the Step1 handler.
            var processStartInfo = new ProcessStartInfo(fileName, arguments)
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            var process = new Process
            {
                StartInfo = processStartInfo,
                EnableRaisingEvents = true
            };
            process.OutputDataReceived += AgentConnectorProcessOnOutputDataReceived;
            return process;
        }

        private static string QuoteArgument(string argument)
        {
            // Null or empty arguments, and arguments without a space, tab or quote, are passed
            // through unquoted.
            if (string.IsNullOrEmpty(argument) || argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return argument;
            }

            // Quoting follows Windows command-line parsing: backslashes before a quote are doubled
            // and the quote is escaped, and trailing backslashes are doubled so they do not escape
            // the closing quote. E.g. a "b" becomes "a \"b\"" and C:\my dir\ becomes "C:\my
            // dir\\".
            var escaped = Regex.Replace(argument, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        private void AgentConnectorProcessOnOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Called on a background thread for each output line. The first exact "Step1" line
            // releases the wait in StartAgentConnector and stops further output reading, and the
            // null line at end of stream never matches.
            if (e.Data == "Step1")
            {
                _waitForStep1FromConsole?.Set();
                (sender as Process)?.CancelOutputRead();
            }
        }

        private void KillAgentConnectorProcess()
        {
            Utils.KillProcesses(OemConfiguration.AgentConnectorName);
        }

        bool IVncManager.ProViewerServiceFound()
        {
            return _proViewerAdapter.ServiceAvailable;
        }
    }
}
