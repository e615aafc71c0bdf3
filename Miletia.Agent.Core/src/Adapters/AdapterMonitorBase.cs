/*
 * Builds a diagnostic zip package from the agent's working directory and hands it to the executor
 * for upload. Do sends any command whose model is a DumpModel to Dump. Dump calls GenerateDump,
 * which collects configuration files, optionally the logs folder and, through the subclass's
 * DumpSystemLogs, system logs. GenerateDump writes the created package path into the DumpModel's
 * TargetPath, and Dump then uses that path to delete the file after upload when the agent is not a
 * local server. Failures come back as ModelError objects rather than being thrown.
 */
using System;
using System.IO;
using Miletia.Common;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models;
using Miletia.Common.Models.Monitor;
using Miletia.Common.Utils;
using Miletia.Toolkit.Logging;

namespace Miletia.Agent.Core.Adapters
{
    public abstract class AdapterMonitorBase : IAdapterMonitor
    {

        private readonly IExecutor _agentService;

        public IExecutor AgentService => _agentService;

        protected AdapterMonitorBase(IExecutor executor)
        {
            this._agentService = executor;
        }

        /// <summary>
        /// Anything that is not a DumpModel is rejected with an error model before any file is
        /// touched.
        /// </summary>
        public IModel Dump(IModelCommand model)
        {
            var dumpModel = model as DumpModel;

            if (dumpModel == null)
            {
                var messageError = "Model is not a DumpModel";
                Logger.GetLogger(this).Error(messageError);
                return new ModelError
                {
                    Message = messageError,
                    MessageNumber = 1,
                    MessageParams = new string[] { messageError }
                };
            }

            Logger.GetLogger(this).Debug("Begin DumpCommand");

            IModel response;
            try
            {
                var modelResponse = this.GenerateDump(dumpModel);

                // GenerateDump returns the same DumpModel it was given, with TargetPath now set,
                // so generatedDump and dumpModel are one object.
                if (modelResponse is DumpModel generatedDump)
                {
                    var uploadCommand = new UploadCommand {
                        Model = generatedDump
                    };

                    // Whatever the upload returns becomes this method's response.
                    response = this.AgentService.ExecuteCommand(uploadCommand).ResponseValue;

                    // The package file is removed only when the server is remote; with a local
                    // server it stays on disk. The deletion does not depend on what the upload
                    // returned.
                    if (!this.AgentService.AgentInfo.IsLocalServer && !string.IsNullOrEmpty(dumpModel.TargetPath)
                        && File.Exists(dumpModel.TargetPath))
                    {
                        Logger.GetLogger(this).Debug("Delete the dump file : " + dumpModel.TargetPath);
                        File.Delete(dumpModel.TargetPath);
                    }
                }
                else if(modelResponse is IModelError modelError)
                {
                    response = modelResponse;
                    Logger.GetLogger(this).Error(response.Message);
                }
                else
                {
                    var message = "An unknown error occured while executing Dump command";
                    response = new ModelError
                    {
                        Message = message,
                        MessageNumber = 20971521
                    };
                    Logger.GetLogger(this).Error(response.Message);
                }
            }
            catch (System.Exception ex)
            {
                var message = "An error occured while executing Dump command: " + ex.Message;
                response = new ModelError
                {
                    Message = message,
                    MessageNumber = 20971522,
                    MessageParams = new string[] { ex.Message }
                };
                Logger.GetLogger(this).Error(response.Message, ex);
            }

            Logger.GetLogger(this).Debug("End DumpCommand");

            return response;
        }

        private IModel GenerateDump(DumpModel dumpModel)
        {
            // Files are taken from the process's current directory, which is not necessarily where
            // the executable sits.
            var directory = new DirectoryInfo(Directory.GetCurrentDirectory());

            var dateTimeDumpFileName = DateTime.UtcNow.ToString("dd-MM-yyyy_hh-mm");

            // The package name joins the product name, the machine name and a UTC timestamp in the
            // dd-MM-yyyy_hh-mm pattern.
            var filePackageAndPath = string.Format("{0}.Dump.{1}.{2}", OemConfiguration.ProductName, Environment.MachineName, dateTimeDumpFileName);

            Logger.GetLogger(this).Debug("Create Dump zip : " + filePackageAndPath);
            var package = new Package(filePackageAndPath);


            Logger.GetLogger(this).Debug("Add configuration files");
            foreach (var file in directory.GetFiles("*.config.xml"))
            {
                package.Add(file);
            }

            foreach (var file in directory.GetFiles("*.config"))
            {
                package.Add(file);
            }

            // Log files go into a logs folder inside the package. GetFiles reads only the top
            // level, so subfolders of logs are not included.
            if (dumpModel.AgentLog)
            {
                Logger.GetLogger(this).Debug("Add agent logs");
                var logDirectoryInfo = new DirectoryInfo(Path.Combine(directory.FullName, "logs"));

                if (logDirectoryInfo.Exists)
                {
                    var packageDirectory = new PackageDirectory("logs");
                    foreach (var file in logDirectoryInfo.GetFiles())
                    {
                        packageDirectory.AddFile(file);
                    }
                    package.Add(packageDirectory);
                }
            }

            if (dumpModel.WindowsLog)
            {
                DumpSystemLogs(package);
            }

            // The value Package.Create returns is stored as the path that Dump later uploads and
            // may delete.
            dumpModel.TargetPath = package.Create();

            return dumpModel;
        }


        protected abstract void DumpSystemLogs(Package package);

        public bool IsAvailable()
        {
            return true;
        }

        /// <summary>
        /// Virtual so that subclasses can handle more commands. The choice depends on the model's
        /// type, not the command's, so any command carrying a DumpModel triggers a dump.
        /// </summary>
        public virtual IModel Do(ICommand<IModelCommand> command)
        {
            return command?.Model is DumpModel
                ? Dump(command.Model)
                : new ModelError { MessageNumber = 1060865, Message = "The command is not supported by the monitor adapter, " + command?.GetType().FullName };
        }
    }
}
