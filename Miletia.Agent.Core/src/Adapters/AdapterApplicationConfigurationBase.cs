using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Toolkit.Logging;

namespace Miletia.Agent.Core.Adapters
{
    /// <summary>
    /// Base for Unix application configuration adapters: runs shell commands with /bin/sh.
    /// </summary>
    public abstract class AdapterApplicationConfigurationBase : IAdapterApplicationConfiguration
    {
        private readonly IExecutor _agentService;

        public IExecutor AgentService => _agentService;

        protected AdapterApplicationConfigurationBase(IExecutor executor)
        {
            this._agentService = executor;
        }

        public bool IsAvailable()
        {
            return true;
        }

        public IModel Do(ICommand<IModelCommand> command)
        {
            return command?.Model is LaunchCmdModel
                ? ExecuteShell(command.Model)
                : new ModelError { MessageNumber = 1060865, Message = "The command is not supported by the application configuration adapter, " + command?.GetType().FullName };
        }

        /// <summary>
        /// Runs "Path Parameters" through /bin/sh -c and returns the model with the exit code and
        /// one UTF-8 entry per output line. The command line is quoted the way the callers escape
        /// it (\" inside the text stands for a quote given to the shell).
        /// </summary>
        public IModel ExecuteShell(IModelCommand model)
        {
            var launchCmd = model as LaunchCmdModel;
            if (launchCmd == null || string.IsNullOrWhiteSpace(launchCmd.Path))
            {
                return new ModelError { MessageNumber = 1, Message = "No command to launch" };
            }

            var commandLine = string.IsNullOrEmpty(launchCmd.Parameters) ? launchCmd.Path : launchCmd.Path + " " + launchCmd.Parameters;
            var startInfo = new ProcessStartInfo("/bin/sh", "-c \"" + commandLine + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            if (!string.IsNullOrEmpty(launchCmd.WorkingDirectory))
            {
                startInfo.WorkingDirectory = launchCmd.WorkingDirectory;
            }

            try
            {
                using (var process = Process.Start(startInfo))
                {
                    var output = new List<byte[]>();
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        output.Add(Encoding.UTF8.GetBytes(line));
                    }
                    if (!process.WaitForExit(launchCmd.Timeout > 0 ? launchCmd.Timeout * 1000 : -1))
                    {
                        process.Kill();
                    }
                    launchCmd.Output = output;
                    launchCmd.ExitCode = process.HasExited ? process.ExitCode : (int?)null;
                    launchCmd.EncodingCodePage = Encoding.UTF8.CodePage;
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("Unable to launch " + launchCmd.Path, ex);
                return new ModelError { MessageNumber = 2, Message = ex.Message, MessageParams = new[] { ex.Message } };
            }

            return launchCmd;
        }
    }
}
