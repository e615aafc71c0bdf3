using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.ConnectionLauncher;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Utils;

namespace Miletia.Adapter.Windows.ApplicationConfiguration
{
    /// <summary>
    /// Runs the application configuration commands: command lines and scripts, applications,
    /// (un)installations and the connections (RDP, VMware, executable) of the connection folder.
    /// </summary>
    [CompatiblePlatforms(PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows)]
    [Guid("aff71c0d-59df-3740-9a30-ba90c14c0977")]
    public class ApplicationConfigurationAdapter : IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        private readonly ILogger _logger;

        public ApplicationConfigurationAdapter(IExecutor agentService)
        {
            _logger = Logger.GetLogger(this);
            AgentService = agentService;
        }

        public IExecutor AgentService { get; set; }

        public bool IsAvailable()
        {
            return true;
        }

        public IModel Do(ICommand<IModelCommand> command)
        {
            IModel result = null;
            if (command == null)
            {
                return null;
            }

            switch (command.GetType().GUID.ToString().ToUpper())
            {
                case LaunchCmdCommand.GUID:
                    result = LaunchCmd(command.Model as LaunchCmdModel);
                    break;
                case LaunchApplicationCommand.GUID:
                    result = LaunchApplication(command.Model as LaunchApplicationModel);
                    break;
                case ManageApplicationCommand.GUID:
                    result = ManageApplication(command.Model as ManageApplicationModel);
                    break;
                case UninstallApplicationCommand.GUID:
                    result = UninstallApplication(command.Model as ApplicationsModel);
                    break;
                case ConfigurationConnectionCommand.GUID:
                    result = ConfigureConnections(command.Model as ConfigurationConnectionsModel);
                    break;
                case StartConnectionCommand.GUID:
                    result = StartConnection(command.Model as InfoConnectionLauncher);
                    break;
                case StopConnectionsCommand.GUID:
                    result = ConnectionManager.Instance.StopConnections()
                        ? command.Model
                        : new ModelError { MessageNumber = 3153922, Message = "Unable to stop the connections" };
                    break;
            }

            return result;
        }

        #region Commands and scripts

        /// <summary>
        /// Runs a command line (through cmd.exe) or, for script types, the script text the Path
        /// holds, and gives back its exit code and output. Timeout is in milliseconds; 0 waits
        /// until the end.
        /// </summary>
        private IModel LaunchCmd(LaunchCmdModel model)
        {
            TemporaryScriptManager script = null;
            try
            {
                string fileName = "cmd.exe";
                string arguments = $"/c \"{model.Path} {model.Parameters}\"";
                if (model.Type == ScriptType.Powershell || model.Type == ScriptType.DosBatchScript)
                {
                    script = new TemporaryScriptManager(model.Type, model.WorkingDirectory);
                    script.WriteContent(model.Path);
                    if (model.Type == ScriptType.Powershell)
                    {
                        fileName = "powershell.exe";
                        arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{script.TempFileName}\" {model.Parameters}";
                    }
                    else
                    {
                        arguments = $"/c \"\"{script.TempFileName}\" {model.Parameters}\"";
                    }
                }

                var codePage = CultureInfo.CurrentCulture.TextInfo.OEMCodePage;
                var encoding = Encoding.GetEncoding(codePage);
                var output = new List<byte[]>();
                var startInfo = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = encoding,
                    StandardErrorEncoding = encoding
                };
                if (!string.IsNullOrWhiteSpace(model.WorkingDirectory) && Directory.Exists(model.WorkingDirectory))
                {
                    startInfo.WorkingDirectory = model.WorkingDirectory;
                }

                _logger.Info($"Launch: {fileName} {arguments}");
                using (var process = new Process { StartInfo = startInfo })
                {
                    DataReceivedEventHandler onData = (sender, e) =>
                    {
                        if (e.Data != null)
                        {
                            lock (output)
                            {
                                output.Add(encoding.GetBytes(e.Data + Environment.NewLine));
                            }
                        }
                    };
                    process.OutputDataReceived += onData;
                    process.ErrorDataReceived += onData;
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    if (!process.WaitForExit(model.Timeout > 0 ? model.Timeout : -1))
                    {
                        process.Kill();
                        return new LaunchCmdModelError
                        {
                            MessageNumber = 3149850,
                            Message = "The command did not end in time and has been stopped",
                            EncodingCodePage = codePage,
                            Output = output
                        };
                    }

                    // Flushes the asynchronous readers.
                    process.WaitForExit();
                    model.ExitCode = process.ExitCode;
                    model.EncodingCodePage = codePage;
                    model.Output = output;
                    _logger.Info($"Exit code: {process.ExitCode}");
                    return model;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Unable to launch " + model?.Path, ex);
                return new LaunchCmdModelError { MessageNumber = 3149851, Message = ex.Message };
            }
            finally
            {
                script?.Dispose();
            }
        }

        /// <summary>
        /// Starts an application and does not wait for it.
        /// </summary>
        private IModel LaunchApplication(LaunchApplicationModel model)
        {
            try
            {
                Process.Start(new ProcessStartInfo(model.Path, model.Parameters ?? string.Empty) { UseShellExecute = true });
                return model;
            }
            catch (Exception ex)
            {
                _logger.Error("Unable to launch " + model.Path, ex);
                return new ModelError { MessageNumber = 3149852, Message = ex.Message, MessageParams = new[] { model.Path } };
            }
        }

        /// <summary>
        /// Installs, advertises or uninstalls the package the agent downloaded to TargetPath.
        /// </summary>
        private IModel ManageApplication(ManageApplicationModel model)
        {
            var package = string.IsNullOrEmpty(model.TargetPath) ? model.Path : Path.Combine(model.TargetPath, model.Name ?? string.Empty);
            string path;
            string parameters;
            switch (model.Type)
            {
                case InstallType.Msi:
                    var msiAction = model.InstallMode == InstallMode.Uninstall ? "/x" : model.InstallMode == InstallMode.Advertise ? "/ja" : "/i";
                    path = "msiexec.exe";
                    parameters = $"{msiAction} \"{package}\" /qn {model.Parameters}";
                    break;
                case InstallType.Msu:
                    path = "wusa.exe";
                    parameters = (model.InstallMode == InstallMode.Uninstall ? "/uninstall " : string.Empty) + $"\"{package}\" /quiet /norestart {model.Parameters}";
                    break;
                default:
                    path = $"\"{package}\"";
                    parameters = model.Parameters;
                    break;
            }

            var result = LaunchCmd(new LaunchCmdModel { Path = path, Parameters = parameters, Type = ScriptType.Command });
            if (result is LaunchCmdModel launched && launched.ExitCode == 0)
            {
                return model;
            }

            return result as ModelError ?? new ModelError
            {
                MessageNumber = 3149853,
                Message = $"The installation ended with the exit code {(result as LaunchCmdModel)?.ExitCode}",
                MessageParams = new[] { $"{path} {parameters}".Trim() }
            };
        }

        /// <summary>
        /// Uninstalls an application with the uninstall command its registry entry gives.
        /// </summary>
        private IModel UninstallApplication(ApplicationsModel model)
        {
            var manager = new UninstallApplicationManager(AgentService);
            var keys = manager.FindUninstallKeysFromRegistry(model);
            try
            {
                if (keys.Count == 0)
                {
                    return new ModelError { MessageNumber = 3158020, Message = "The application is not installed", MessageParams = new[] { model.Name } };
                }

                return manager.TryRegUninstallCommand(model, keys[0]);
            }
            finally
            {
                keys.ForEach(x => x.Close());
            }
        }

        #endregion

        #region Connections

        private string ConnectionFolder => AgentService.AgentConfiguration.MiletiaConnectionFolder;

        private static string GetConnectionFileName(string name, ConnectionType type)
        {
            return name + (type == ConnectionType.RDP ? ".rdp" : type == ConnectionType.STOREFRONT ? ".ica" : ".cfg");
        }

        /// <summary>
        /// Starts the connection whose file has the given name in the connection folder.
        /// </summary>
        private IModel StartConnection(InfoConnectionLauncher model)
        {
            var file = new FileInfo(Path.Combine(ConnectionFolder, GetConnectionFileName(model.ConnectionName, model.ConnectionType)));
            if (!file.Exists)
            {
                return new ModelError { MessageNumber = 3153923, Message = "The connection does not exist", MessageParams = new[] { model.ConnectionName } };
            }

            return ConnectionManager.Instance.StartConnection(file, model.ConnectionType, AgentService) ?? model;
        }

        /// <summary>
        /// Writes (Add) or removes (Delete) the connection files read by the connection manager;
        /// the connections set to start automatically are started once written.
        /// </summary>
        private IModel ConfigureConnections(ConfigurationConnectionsModel connections)
        {
            Directory.CreateDirectory(ConnectionFolder);
            foreach (var connection in connections)
            {
                var file = Path.Combine(ConnectionFolder, GetConnectionFileName(connection.ConnectionName, connection.ConnectionType));
                if (connection.Action == ActionConnection.Delete)
                {
                    File.Delete(file);
                    continue;
                }

                var lines = new List<string>();
                if (connection.ConnectionType == ConnectionType.RDP)
                {
                    lines.Add(Encoding.UTF8.GetString(Resource.DefaultRDP).TrimEnd());
                    lines.Add($"full address:s:{connection.HostName}" + (string.IsNullOrEmpty(connection.Port) ? string.Empty : ":" + connection.Port));
                    lines.Add($"screen mode id:i:{(connection.FullScreen ? 2 : 1)}");
                }
                else if (connection.ConnectionType == ConnectionType.STOREFRONT)
                {
                    lines.Add(Encoding.UTF8.GetString(Resource.DefaultICA).TrimEnd());
                }

                lines.Add($"Type:={(int)connection.ConnectionType}");
                lines.Add($"PathExe:={connection.PathExe}");
                lines.Add($"Failover:={connection.Failover}");
                lines.Add($"FullScreen:={connection.FullScreen}");
                lines.Add($"AutoStart:={connection.AutoStart}");
                lines.Add($"ShortcutDesktop:={connection.ShortcutDesktop}");
                lines.Add($"ShortcutStartMenu:={connection.ShortcutStartMenu}");
                lines.Add($"HostName:={connection.HostName}");
                lines.Add($"Port:={connection.Port}");
                lines.Add($"Login:={connection.Login}");
                if (!string.IsNullOrEmpty(connection.Password))
                {
                    lines.Add($"Password:={Miletia.Common.Utils.Utils.Protect(Encoding.UTF8.GetBytes(connection.Password))}");
                }

                lines.Add($"Domain:={connection.Domain}");
                lines.Add($"AutoReconnect:={connection.AutoReconnect}");
                lines.Add($"WorkingDirectory:={connection.WorkingDirectory}");
                lines.Add($"Arguments:={connection.Arguments}");
                File.WriteAllLines(file, lines.Where(x => x.Length > 0));

                if (connection.AutoStart)
                {
                    ConnectionManager.Instance.StartConnection(new FileInfo(file), connection.ConnectionType, AgentService);
                }
            }

            return connections;
        }

        #endregion
    }
}
