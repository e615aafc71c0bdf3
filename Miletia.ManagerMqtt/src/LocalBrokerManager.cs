/*
 * Finds or starts a local EMQX broker, which runs as an Erlang `erl` process, and drives it
 * through its `emqx.cmd` and `emqx_ctl.cmd` scripts. When the singleton is built, it adopts a
 * running broker found by its executable path, or else picks a valid install directory, checks the
 * configuration, writes certificate files and starts the broker. It then makes sure the mnesia
 * auth plugin is active and publishes the loaded configuration through an event. Every script run
 * shares one pattern: a child process whose stdout and stderr are collected, a watchdog that kills
 * it after 60 seconds, and a scan of the output for a failure to load the emulator DLL. When the
 * tracked `erl` process exits, a background thread waits a delay based on the exit and then
 * repeats detection and initialization.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Miletia.Common.Logging;
using Miletia.Common.ThreadUtils;
using Miletia.Common.Utils;
using Miletia.Web.Server.Administration;
using Utils = Miletia.Common.Utils.Utils;

namespace Miletia.ManagerMqtt
{
    /// <summary>
    /// Built only through CreateInstance. The constructor blocks while it finds or starts the
    /// broker, and it throws, after setting MqttEngine.IssueType, when no usable directory,
    /// certificate or start script is found.
    /// </summary>
    public class LocalBrokerManager
    {
        /// <summary>
        /// Name passed to Process.GetProcessesByName, so it matches `erl` processes from any
        /// install; FindErlangProcess narrows them to EMQX by path.
        /// </summary>
        private const string ERLANG_PROCESS_NAME = "erl";

        private readonly ILogger _logger;
        private readonly IServer _server;
        /// <summary>
        /// Taken only in ErlangIsRunning, around the joint assignment of _emqxProcess and
        /// _emqxDirectory and the hooking of the exit handler.
        /// </summary>
        private readonly object _emqxLocker = new object();
        private DirectoryInfo _emqxDirectory;
        private Process _emqxProcess;
        private LocalBrokerConfiguration _configuration;
        private EmqxConfigurationManager _configurationManager;

        /// <summary>
        /// Set once by CreateInstance through LazyInitializer.
        /// </summary>
        private static LocalBrokerManager _instance;

        /// <summary>
        /// Raised from the Configuration setter, so subscribers hear of each assignment, including
        /// the one at the end of every Initialize.
        /// </summary>
        internal event ConfigurationChangedHandler ConfigurationChanged;

        internal LocalBrokerConfiguration Configuration
        {
            get => _configuration;
            private set
            {
                _configuration = value;
                ConfigurationChanged?.Invoke(_configuration);
            }
        }

        /// <summary>
        /// False before any broker process has been adopted, and false once the adopted process has
        /// exited, until a restart adopts a new one.
        /// </summary>
        public bool IsRunning => _emqxProcess != null && !_emqxProcess.HasExited;

        /// <summary>
        /// LazyInitializer builds the instance only while _instance is null. Later calls return
        /// that same object and ignore their arguments.
        /// </summary>
        internal static LocalBrokerManager CreateInstance(IServer server, Func<string, string> serverPathMapper)
        {
            return LazyInitializer.EnsureInitialized(ref _instance, () =>
                new LocalBrokerManager(server, serverPathMapper)
            );
        }

        /// <summary>
        /// ErlangIsRunning runs first because it fills _emqxDirectory from a running broker. Only
        /// when nothing runs is a directory searched for: the MQTTBrokerPath app setting first,
        /// then the default path.
        /// </summary>
        private LocalBrokerManager(IServer server, Func<string, string> serverPathMapper)
        {
            if (server == null)
                throw new ArgumentNullException(nameof(server));

            _logger = Logger.GetLogger(this, "MQTT");
            _server = server;

            var isRunning = ErlangIsRunning();
            if (!isRunning)
            {
                _logger.Info("EMQX is not running");

                // Try to retrieve the configured directory
                var configuredEmqxDirectory = ConfigurationManager.AppSettings["MQTTBrokerPath"];
                // IsValidEmqxDirectory rejects a missing, blank, nonexistent, space-containing or
                // diacritic-containing path, so an invalid setting falls through to the default
                // location.
                if (!IsValidEmqxDirectory(configuredEmqxDirectory, out _emqxDirectory))
                {
                    // Try to use the default mqtt broker directory
                    var defaultDirectoryPath = Path.Combine(new DirectoryInfo(serverPathMapper("/")).FullName,
                        "..", "MqttBroker", "emqx");
                    _logger.Info("Configured EMQX directory is not valid, try to use default EMQX directory");
                    // The default sits next to the site root. If serverPathMapper("/") gives
                    // D:\Site\wwwroot, DirectoryInfo resolves the combined path to
                    // D:\Site\MqttBroker\emqx.
                    if (!IsValidEmqxDirectory(defaultDirectoryPath, out _emqxDirectory))
                    {
                        MqttEngine.IssueType = MqttIssueType.EmqxDirectoryNotFound;
                        throw new DirectoryNotFoundException(
                            $"The default EMQX directory {_emqxDirectory.FullName} is not valid");
                    }
                }
            }
            else if (!_emqxDirectory.Exists)
            {
                // This path is taken for a running broker whose directory, derived from its
                // executable, is not found on disk.
                MqttEngine.IssueType = MqttIssueType.EmqxDirectoryNotFound;
                throw new DirectoryNotFoundException($"The directory {_emqxDirectory.FullName} does not exist");
            }

            _logger.Info($"EMQX directory found: {_emqxDirectory.FullName}");

            // Receives the detection result, so a broker that is already running is not started a
            // second time.
            Initialize(isRunning);
        }

        /// <summary>
        /// Checks the VC++ 2015–2022 x64 runtime through the registry. It is called only by
        /// CheckCommandOutput, to choose which issue to report when the emulator DLL fails to load.
        /// A missing key, a missing or zero Installed value, or a missing or unparsable Version all
        /// give false.
        /// </summary>
        private bool IsVisualCppRedistributableInstalled()
        {
            try
            {
                // `using var` disposes the registry key on every return path, including the early
                // returns below.
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");
                if (key == null)
                    return false;

                // First check if the runtime is marked as installed
                if (key.GetValue("Installed") is not int installed || installed == 0)
                    return false;

                // Check the version
                if (key.GetValue("Version") is not string versionString)
                    return false;

                // Parse version (format is typically "v14.28.29913.0")
                if (!Version.TryParse(versionString.TrimStart('v'), out var installedVersion))
                    return false;

                _logger.Info($"VC++ Redistributable {GetVisualCppVersion(installedVersion)} is installed");

                // Check if version is 14.20 or higher (includes all VC++ 2015-2022)
                if (installedVersion >= new Version(14, 20))
                    return true;

                // Versions below 14.20 are still accepted when vcruntime140_1.dll exists in the
                // system folder.
                if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                        "vcruntime140_1.dll")))
                    return true;

                _logger.Warn("vcruntime140_1.dll is missing");

                return false;
            }
            catch (Exception ex)
            {
                // Any failure while reading the registry counts as not installed, so the check
                // itself never throws.
                _logger.Debug("Unable to check the installed VC++ Redistributable", ex);
                return false;
            }
        }

        /// <summary>
        /// Maps a runtime version to its Visual C++ year for logging. For example, 14.28.29913.0 is
        /// below 14.30 but at least 14.20, so it gives "2019". Anything below 14.0 gives "Unknown".
        /// </summary>
        private string GetVisualCppVersion(Version installedVersion)
        {
            if (installedVersion >= new Version(14, 30))
                return "2022";
            if (installedVersion >= new Version(14, 20))
                return "2019";
            if (installedVersion >= new Version(14, 10))
                return "2017";
            if (installedVersion >= new Version(14, 0))
                return "2015";
            return "Unknown";
        }

        /// <summary>
        /// The out value is null only for a blank path. Otherwise it holds the DirectoryInfo even
        /// when invalid, and the constructor relies on this to report the rejected default path.
        /// </summary>
        private bool IsValidEmqxDirectory(string directoryPath, out DirectoryInfo directory)
        {
            directory = null;

            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                _logger.Debug("Invalid EMQX directory: directoryPath is empty");
                return false;
            }

            directory = new DirectoryInfo(directoryPath);

            if (!directory.Exists)
            {
                _logger.Info($"Invalid EMQX directory: {directory.FullName} does not exist");
                return false;
            }

            // EMQX doesn't support spaces or diacritics
            var index = directory.FullName.IndexOf(' ');
            // Because `||` short-circuits, a space leaves index at the space position and
            // HasDiacritics is skipped. For example, C:\My Broker\emqx gives index 5, the space.
            // Otherwise index comes from HasDiacritics.
            if (index != -1 || Utils.HasDiacritics(directory.FullName, out index))
            {
                _logger.Debug(
                    $"Invalid EMQX directory: {directory.FullName} path contains invalid character ({directory.FullName[index]}) at position {index}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Called by the constructor and by Restart. It needs _emqxDirectory set, and _emqxProcess
        /// as well when isRunning is true.
        /// </summary>
        private void Initialize(bool isRunning)
        {
            _configurationManager = new EmqxConfigurationManager(_emqxDirectory, _server.GetDns());

            // An adopted broker keeps its files unchanged: only LoadOnly runs. The checks and the
            // certificate rewrite happen only before a fresh start, so they are in place when
            // emqx.cmd reads them.
            if (isRunning)
            {
                _logger.Info("EMQX is running");
                _logger.Debug($"EMQX PID: {_emqxProcess.Id}");
                _logger.Debug($"EMQX Started at: {_emqxProcess.StartTime:G}");

                _logger.Info("Load only the configuration");
                _configurationManager.LoadOnly();
            }
            else
            {
                _logger.Info("Load the configuration, check for security and apply remediation rules if needed");
                _configurationManager.LoadAndCheck();

                _logger.Info("Update certificates files to use the bound certificate");
                // A null bound certificate stops initialization before the broker is started.
                var certificate = _server.GetBoundCertificate();
                if (certificate == null)
                {
                    MqttEngine.IssueType = MqttIssueType.CertificateNotFound;
                    throw new Exception(
                        "Unable to retrieve the certificate from local machine stores My and WebHosting");
                }

                _configurationManager.UpdateCertificatesFiles(certificate);

                StartEmqx();
            }

            // Runs after the broker is up in both branches, because listing and loading plugins
            // goes through emqx_ctl against the running node.
            CheckMnesiaPlugin();
            // Published last, so ConfigurationChanged fires only after the broker is running and
            // the plugin check has passed.
            Configuration = _configurationManager.Configuration;
        }

        /// <summary>
        /// Loads emqx_auth_mnesia unless `plugins list` shows it with active=true. A listed but
        /// inactive plugin is loaded too.
        /// </summary>
        private void CheckMnesiaPlugin()
        {
            _logger.Info("Check the mnesia plugin is loaded by EMQX");

            ControlEmqx("plugins list", out var output);

            // Matches entries such as `Plugin(emqx_auth_mnesia, description=..., active=true)`. A
            // name or description containing a comma does not match.
            var pluginParser = new Regex(
                @"Plugin\((?<name>[^,]*), description=(?<description>[^,]*), active=(?<active>(?:true)|(?:false))\)");

            var found = false;
            foreach (Match match in pluginParser.Matches(output))
            {
                if (!match.Success)
                    continue;

                var name = match.Groups["name"].Value;
                // Any active text other than one bool.TryParse accepts counts as inactive.
                var isActive = bool.TryParse(match.Groups["active"].Value, out var active) && active;

                if (name == "emqx_auth_mnesia" && isActive)
                    found = true;
            }

            if (found)
            {
                _logger.Info("Mnesia plugin is loaded");
                return;
            }

            _logger.Warn("Mnesia plugin is not loaded => load it!");
            // Goes through ControlEmqx, which throws if emqx_ctl exits with a nonzero code.
            ControlEmqx("plugins load emqx_auth_mnesia");
        }

        /// <summary>
        /// Returns null when no `erl` process qualifies. A process qualifies when it has not
        /// exited, its main module is known, its path contains an `emqx` folder segment, the file
        /// exists, and it has a grandparent directory.
        /// </summary>
        private KeyValuePair<Process, DirectoryInfo>? FindErlangProcess()
        {
            var processes = Process.GetProcessesByName(ERLANG_PROCESS_NAME);

            if (processes.Length == 0)
                return default;

            IDictionary<Process, DirectoryInfo> erlangProcesses = new Dictionary<Process, DirectoryInfo>();
            foreach (var process in processes)
            {
                // MainModule is read on a live process only. Accessing it can throw for processes
                // the current account cannot inspect.
                if (process.HasExited || process.MainModule == null)
                    continue;

                // The separators on both sides require a whole folder named emqx, so a folder like
                // emqx-old does not match.
                if (!process.MainModule.FileName.Contains($"{Path.DirectorySeparatorChar}emqx{Path.DirectorySeparatorChar}"))
                    continue;

                var fileInfos = new FileInfo(process.MainModule.FileName);
                if (!fileInfos.Exists)
                    continue;

                // The broker root is two levels above the executable's folder. For example,
                // C:\B\emqx\erts-10\bin\erl.exe gives bin, then erts-10, then C:\B\emqx.
                var directory = fileInfos.Directory?.Parent?.Parent;
                if (directory == null)
                    continue;

                erlangProcesses.Add(process, directory);
            }

            if (erlangProcesses.Count == 0)
                return default;

            // With several matches, the first entry the dictionary enumerates is used.
            if (erlangProcesses.Count > 1)
                _logger.Warn($"{erlangProcesses.Count} EMQX are running, take the first instance found");

            return erlangProcesses.First();
        }

        /// <summary>
        /// The sender pattern test passes only when the sender is a Process. The handler
        /// unsubscribes itself so that the exit is handled once. The restart work moves to a new
        /// thread, so the thread raising the event is not blocked by the waits in Restart.
        /// </summary>
        private void OnErlangProcessExit(object sender, EventArgs eventArgs)
        {
            // Handle only process exit event
            if (!(sender is not Process process))
            {
                // Detach this handler
                process.Exited -= OnErlangProcessExit;
                // The PID in the thread name tells apart the threads handling the exits of
                // successive broker processes.
                var name = $"MQTTEngine_LocalBroker_ErlProcessExited[{process.Id}]";
                ThreadManager.CreateThread<Process>(OnErlProcessExited, name, true).Start(process, false);
            }
        }

        /// <summary>
        /// Side effect: on success it adopts the found process and its directory into the shared
        /// fields. It then blocks until the process is at least 10 seconds old, checking once a
        /// second. So a broker started 3 seconds ago makes the call wait about 7 more seconds.
        /// </summary>
        private bool ErlangIsRunning()
        {
            var tmpProcess = FindErlangProcess();
            if (tmpProcess == null)
                return false;

            lock (_emqxLocker)
            {
                _emqxProcess = tmpProcess.Value.Key;
                _emqxProcess.EnableRaisingEvents = true;
                // Removing before adding keeps exactly one subscription when the same process is
                // adopted again, for example by the polling loop in StartEmqx.
                _emqxProcess.Exited -= OnErlangProcessExit;
                _emqxProcess.Exited += OnErlangProcessExit;
                _emqxDirectory = tmpProcess.Value.Value;
            }

            // StartTime is local time, so it is converted to UTC before it is compared with
            // DateTime.UtcNow.
            var processStartTime = Utils.GetUTC(_emqxProcess.StartTime, DateTimeKind.Local);
            while (DateTime.UtcNow - processStartTime < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(1000);
            }

            return true;
        }

        /// <summary>
        /// Runs on the thread started by OnErlProcessExited. A null wait restarts at once. Like the
        /// constructor, it adopts a broker that is running again, or else starts a new one, but it
        /// keeps the current _emqxDirectory.
        /// </summary>
        private void Restart(TimeSpan? waitTimeBeforeRestart = null)
        {
            if (waitTimeBeforeRestart != null)
            {
                var restartAfter = waitTimeBeforeRestart.GetValueOrDefault();

                _logger.Info($"Wait {restartAfter.TotalSeconds} seconds and try to restart EMQX");

                Thread.Sleep(restartAfter);
            }

            var isRunning = ErlangIsRunning();
            Initialize(isRunning);
        }

        /// <summary>
        /// The `emqx.cmd start` script launches the broker and exits. Success is judged by the
        /// script's exit code, by its output, and then by an `erl` process appearing under an emqx
        /// path.
        /// </summary>
        private void StartEmqx()
        {
            _logger.Info("Start EMQX");

            var scriptFileInfo = new FileInfo(Path.Combine(_emqxDirectory.FullName, "bin", "emqx.cmd"));
            if (!scriptFileInfo.Exists)
            {
                MqttEngine.IssueType = MqttIssueType.LocalBrokerScriptFileNotFound;
                throw new FileNotFoundException(
                    $"The file {scriptFileInfo.FullName} for starting EMQX does not exist", scriptFileInfo.FullName);
            }

            // Start EMQX
            var processStartInfo = new ProcessStartInfo
            {
                FileName = scriptFileInfo.FullName,
                Arguments = "start",
                CreateNoWindow = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WorkingDirectory = _emqxDirectory.FullName
            };
            var process = new Process
            {
                StartInfo = processStartInfo,
                EnableRaisingEvents = true
            };

            // Set by the Exited event. EnableRaisingEvents is set above, so the wait below returns
            // once the script ends, including when the watchdog kills it.
            var processExitEvent = new AutoResetEvent(false);

            void ProcessOnExited(object sender, EventArgs e) => processExitEvent.Set();
            process.Exited += ProcessOnExited;

            var outputBuilder = new StringBuilder();

            void ProcessOnOutputDataReceived(object sender, DataReceivedEventArgs e)
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    // Data events run on pool threads, so each handler names its thread for the
                    // log.
                    Utils.SetThreadName("MQTTEngine_LocalBroker_ScriptOutput");
                    _logger.Debug(e.Data);
                    outputBuilder.AppendLine(e.Data);
                }
            }

            void ProcessOnErrorDataReceived(object sender, DataReceivedEventArgs e)
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    Utils.SetThreadName("MQTTEngine_LocalBroker_ScriptError");
                    _logger.Debug(e.Data);
                    outputBuilder.AppendLine(e.Data);
                }
            }

            process.OutputDataReceived += ProcessOnOutputDataReceived;
            process.ErrorDataReceived += ProcessOnErrorDataReceived;

            // A failed start sets the script-failure issue before throwing, so the later exit
            // handling can read why the broker is down.
            if (!process.Start())
            {
                MqttEngine.IssueType = MqttIssueType.LocalBrokerScriptFailure;
                throw new Exception("The script for starting EMQX could not be ran");
            }

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Handle timeout.
            ThreadManager.CreateThread(() =>
            {
                // Watchdog: a script still running after 60 seconds is killed. That exit also
                // releases the wait below, which then fails on the exit code.
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                }
            }, "LocalBrokerManager_EmqxScript", true).Start(false);

            // Blocks the caller, and so the constructor or Restart, until the script exits.
            processExitEvent.WaitOne();

            // Check the exit code
            if (process.ExitCode != 0)
            {
                // A killed script or a failing script both end here and set
                // LocalBrokerScriptFailure.
                MqttEngine.IssueType = MqttIssueType.LocalBrokerScriptFailure;
                throw new Exception($"The script for starting EMQX has exited with code {process.ExitCode}");
            }

            var output = outputBuilder.ToString().Trim();

            // Throws when the output reports the emulator DLL load failure, even after a zero exit
            // code.
            CheckCommandOutput(output);

            // The post-increment test throws on the 12th failed check, after 11 sleeps of 500 ms.
            // Each successful check can also block up to 10 seconds in ErlangIsRunning.
            var attempts = 0;
            while (!ErlangIsRunning())
            {
                if (attempts++ > 10)
                {
                    MqttEngine.IssueType = MqttIssueType.LocalBrokerCommandFailure;
                    throw new Exception("The erl process could not be found after the script for starting EMQX has exited");
                }

                Thread.Sleep(500);
            }

            _logger.Info("EMQX has been successfully started");
            _logger.Debug($"EMQX PID: {_emqxProcess.Id}");
            _logger.Debug($"EMQX started at: {_emqxProcess.StartTime:G}");
        }

        /// <summary>
        /// Picks the delay before Restart. If MqttEngine.IssueType already differs from its
        /// default, the delay is 10 minutes. If the broker ran under 30 seconds, it is 2 minutes.
        /// Otherwise there is no delay and IssueType becomes LocalBrokerExited, so another exit
        /// before that value changes waits 10 minutes.
        /// </summary>
        private void OnErlProcessExited(Process process)
        {
            var utcNow = DateTime.UtcNow;

            if (process.ExitCode == 0)
                _logger.Info($"EMQX has exited with code {process.ExitCode}");
            else
                _logger.Warn($"EMQX has exited with code {process.ExitCode}");

            TimeSpan? restartAfter = null;
            var emqxStartTime = Utils.GetUTC(process.StartTime, DateTimeKind.Local);
            if (MqttEngine.IssueType != default)
            {
                restartAfter = TimeSpan.FromMinutes(10);
                _logger.Warn(
                    $"EMQX exited due to {MqttEngine.IssueType}. Switching wait time before restart to 10 minutes.");
            }
            else if (utcNow - emqxStartTime < TimeSpan.FromSeconds(30))
            {
                restartAfter = TimeSpan.FromMinutes(2);
                _logger.Warn(
                    "EMQX exited too quickly after last start. Switching wait time before restart to 2 minutes.");
            }
            else
                MqttEngine.IssueType = MqttIssueType.LocalBrokerExited;

            // Restart runs on its own thread, so this thread ends while the wait and
            // re-initialization proceed.
            ThreadManager.CreateThread<TimeSpan?>(Restart, "MQTTEngine_LocalBroker_Restart", true).Start(restartAfter, false);
        }

        /// <summary>
        /// Each line of `user list` counts as one user. The comparison is exact and case-sensitive
        /// after trimming, so a match updates the password and any other result adds the user.
        /// </summary>
        internal void SetCredentials(string username, string password)
        {
            _logger.Info($"Check the user {username} is registered in mnesia plugin");

            ControlEmqx("user list", out var output);

            // Multiline anchors make every line a match, so a line carrying extra text besides the
            // name never equals the username.
            var userParser = new Regex(@"^(?<user>.*)$", RegexOptions.Multiline);

            var found = false;
            foreach (Match match in userParser.Matches(output))
            {
                if (!match.Success)
                    continue;

                var user = match.Groups["user"].Value.Trim();
                _logger.Debug($"User found: {user}");

                if (user == username)
                    found = true;
            }

            if (found)
            {
                _logger.Info("User is registered, just update password in case");
                // Quotes are backslash-escaped inside the double-quoted arguments. For example,
                // the username a"b is passed as "a\"b". Null arguments throw on Replace.
                ControlEmqx($"user update \"{username.Replace("\"", "\\\"")}\" \"{password.Replace("\"", "\\\"")}\"");
                return;
            }

            _logger.Warn("User is not registered, add it!");
            ControlEmqx($"user add \"{username.Replace("\"", "\\\"")}\" \"{password.Replace("\"", "\\\"")}\"");
        }

        /// <summary>
        /// Discards the output, for commands where only success matters. A nonzero exit still
        /// throws.
        /// </summary>
        private void ControlEmqx(string command) => ControlEmqx(command, out _);

        /// <summary>
        /// Runs `emqx_ctl.cmd` with the command as its raw argument string and returns the trimmed,
        /// merged stdout and stderr. Throws ArgumentNullException for a null or blank command, and
        /// FileNotFoundException when the script is missing.
        /// </summary>
        private void ControlEmqx(string command, out string output)
        {
            if (string.IsNullOrWhiteSpace(command))
                throw new ArgumentNullException(nameof(command));

            var scriptFileInfo = new FileInfo(Path.Combine(_emqxDirectory.FullName, "bin", "emqx_ctl.cmd"));
            if (!scriptFileInfo.Exists)
            {
                MqttEngine.IssueType = MqttIssueType.LocalBrokerScriptFileNotFound;
                throw new FileNotFoundException(
                    $"The file {scriptFileInfo.FullName} to control EMQX does not exist", scriptFileInfo.FullName);
            }

            // The command text is passed verbatim, so callers must quote any arguments that
            // contain spaces.
            var processStartInfo = new ProcessStartInfo
            {
                FileName = scriptFileInfo.FullName,
                Arguments = command,
                CreateNoWindow = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WorkingDirectory = _emqxDirectory.FullName
            };
            var process = new Process
            {
                StartInfo = processStartInfo,
                EnableRaisingEvents = true
            };

            var processExitEvent = new AutoResetEvent(false);

            void ProcessOnExited(object sender, EventArgs e) => processExitEvent.Set();
            process.Exited += ProcessOnExited;

            var outputBuilder = new StringBuilder();

            void ProcessOnOutputDataReceived(object sender, DataReceivedEventArgs e)
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    Utils.SetThreadName("MQTTEngine_LocalBroker_ScriptOutput");
                    _logger.Debug(e.Data);
                    outputBuilder.AppendLine(e.Data);
                }
            }

            void ProcessOnErrorDataReceived(object sender, DataReceivedEventArgs e)
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    Utils.SetThreadName("MQTTEngine_LocalBroker_ScriptError");
                    _logger.Debug(e.Data);
                    outputBuilder.AppendLine(e.Data);
                }
            }

            process.OutputDataReceived += ProcessOnOutputDataReceived;
            process.ErrorDataReceived += ProcessOnErrorDataReceived;

            // Logged through DescribeCommandForLog, so passwords from SetCredentials are not
            // written to the debug log.
            _logger.Debug($"Execute : ./bin/emqx_ctl.cmd {DescribeCommandForLog(command)}");
            if (!process.Start())
            {
                MqttEngine.IssueType = MqttIssueType.LocalBrokerScriptFailure;
                throw new Exception("The script to control EMQX could not be ran");
            }

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Handle timeout.
            ThreadManager.CreateThread(() =>
            {
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                }
            }, "LocalBrokerManager_EmqxScript", true).Start(false);

            // Exited can fire before all asynchronous output has arrived, which is why the call
            // below is still needed.
            processExitEvent.WaitOne();
            // Waits until the redirected streams have been read to the end.
            process.WaitForExit();

            output = outputBuilder.ToString().Trim();

            // Runs before the exit-code check, so an emulator DLL failure is reported as such even
            // when the exit code is also nonzero.
            CheckCommandOutput(output);

            if (process.ExitCode == 0)
                return;

            _logger.Error($"EMQX command output:{Environment.NewLine}{output}");

            MqttEngine.IssueType = MqttIssueType.LocalBrokerScriptFailure;
            throw new Exception($"The script to control EMQX has exited with code {process.ExitCode}");
        }

        /// <summary>
        /// Returns the command unchanged unless it starts, case-insensitively, with `user add ` or
        /// `user update `. For example, "user add bob pw" gives "user add [credentials redacted]",
        /// while "user list" is returned as is.
        /// </summary>
        private static string DescribeCommandForLog(string command)
        {
            var redactedCommandPrefix = new[] {"user add", "user update"}.FirstOrDefault(candidate =>
                command.StartsWith(candidate + " ", StringComparison.OrdinalIgnoreCase));

            if (redactedCommandPrefix != null)
                return redactedCommandPrefix + " [credentials redacted]";

            return command;
        }

        /// <summary>
        /// Does nothing unless the output contains the emulator DLL load failure. In that case it
        /// records an issue, kills the broker and always throws.
        /// </summary>
        private void CheckCommandOutput(string output)
        {
            if (!output.Contains("Unable to load emulator DLL")) return;
                
            try
            {
                // The issue reports a missing VC++ runtime only when the runtime check fails. With
                // the runtime present, LocalBrokerMalware is recorded.
                MqttEngine.IssueType = IsVisualCppRedistributableInstalled()
                    ? MqttIssueType.LocalBrokerMalware
                    : MqttIssueType.VisualCppRedistributableNotInstalled;
                    
                // The finally block runs before this exception reaches the caller, so the broker
                // is killed first.
                throw new Exception("Unable to load emulator DLL, EMQX will not work properly");
            }
            finally
            {
                // Killing the adopted process raises its Exited handler, which schedules a restart
                // through OnErlProcessExited and reads the IssueType set above to pick the delay.
                if (_emqxProcess != null && !_emqxProcess.HasExited)
                {
                    _emqxProcess.Kill();
                }
                else
                {
                    // When no live adopted process exists, as while StartEmqx is still checking
                    // script output, any EMQX `erl` process found is killed instead.
                    var erlangProcess = FindErlangProcess();
                    if (erlangProcess != null && !erlangProcess.Value.Key.HasExited)
                        erlangProcess.Value.Key.Kill();
                }
            }
        }
    }
}
