/*
 * Runs one update pass for the agent. DoUpdate either has the agent service check an FTP server
 * for available updates, or, when the caller's model is flagged DoByLibrary, builds an agent-only
 * update that points at the manager's handler address. ProcessUpdate then applies at most one kind
 * of update, trying an image download first, then a profile import, then an agent update. An agent
 * update stops the pulse engine, hands the work to the subclass's ProcessSafeAgentUpdate, and
 * restarts pulsing either at once on an error or warning, or later through a one-shot timer.
 * DoUpdate reports results and caught exceptions as IModel values.
 */
using System;
using System.Threading;
using Miletia.Agent.Core.PulseEngine;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.DeviceConfiguration;
using Miletia.Common.Commands.Imaging;
using Miletia.Common.Command;
using Miletia.Common.Commands.ProfilManagement;
using Miletia.Common.Ftp;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Models.Imaging;
using Miletia.Common.Models.ProfilManagement;
using Miletia.Common.Plugin;
using Miletia.Common.Serialization;
using Miletia.Toolkit.Logging;

namespace Miletia.Agent.Core
{
    public abstract class UpdateEngine
    {
        /// <summary>
        /// Runs every command this engine issues and supplies the configuration, status and agent
        /// info; only when it also implements IAgentPulseService can pulsing be stopped and
        /// started.
        /// </summary>
        protected readonly IAgentService AgentService;

        /// <summary>
        /// When true, DoUpdate always runs the FTP check whatever model is passed, and StopPulse
        /// waits for queued commands to drain.
        /// </summary>
        private readonly bool _startup;
        /// <summary>
        /// Holds the one-shot timer that resumes pulsing after a successful agent update; the field
        /// keeps a reference so the timer is not collected before it fires.
        /// </summary>
        private Timer _timer;

        /// <summary>
        /// Does the actual agent update; Update calls it only while the agent is started, pulsing
        /// is stopped and the write filter is off. An IModelError or IModelWarning result restarts
        /// pulsing at once; any other result delays the restart by fifteen minutes.
        /// </summary>
        protected abstract IModel ProcessSafeAgentUpdate(FtpUpdateModel model, string path);

        protected UpdateEngine(IAgentService agentService, bool startup = false)
        {
            AgentService = agentService;
            _startup = startup;
        }

        private void StartPulse()
        {
            Logger.GetLogger(this).Debug("Start pulse engine");

            if (AgentService is IAgentPulseService agentService)
                agentService.PulseEngine.Start();

            Logger.GetLogger(this).Debug("Pulse engine successfully started");
        }

        private void StopPulse()
        {
            Logger.GetLogger(this).Debug("Stop pulse engine");

            if (AgentService is not IAgentPulseService pulseService || AgentService == null)
                return;

            pulseService.PulseEngine.Stop();

            // In startup mode, polls once a second until the command queue is empty or the agent
            // leaves the Started state, so queued commands finish before the update goes on.
            while (_startup && pulseService.CommandInQueue > 0 && AgentService.Status == AgentStatus.Started)
                Thread.Sleep(1000);

            Logger.GetLogger(this).Debug("Pulse engine successfully stopped");
        }

        private IModel CheckUpdate()
        {
            Logger.GetLogger(this).Info("Start check update");
            // An empty or unparseable port leaves port at 0, which falls back to 21, the standard
            // FTP port: "2121" gives 2121, "" gives 21.
            _ = int.TryParse(AgentService.AgentConfiguration.FtpPort, out var port);
            var model = new FtpUpdateModel
            {
                Action = FtpUpdateAction.CheckUpdate,
                Address = AgentService.AgentConfiguration.FtpAddress,
                Login = AgentService.AgentConfiguration.FtpLogin,
                Password = AgentService.AgentConfiguration.FtpPassword,
                Path = AgentService.AgentConfiguration.FtpPath,
                Port = port == 0 ? 21 : port
            };
            var cmd = new ConfigurationFtpUpdateCommand { Model = model };

            var response = AgentService.ExecuteCommand(cmd);
            Logger.GetLogger(this).Info("End check update, result : {0}", response.VisualResponse);

            // An FtpUpdateModel result goes on to ProcessUpdate; any other non-null model is
            // returned by DoUpdate as an error.
            return response.ResponseValue;
        }

        private IModel Imaging(FtpUpdateModel model, string imagingPath)
        {
            Logger.GetLogger(this).Info("Start imaging");

            // Turns the FTP connection details into a download-mode imaging request whose image
            // name is the path the update check reported.
            var imagingModel = new ImagingModel
            {
                ServerUrl = model.Address,
                ServerLogin = model.Login,
                ServerPassword = model.Password,
                ServerPort = model.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ImageName = imagingPath,
                ServerPath = model.Path,
                ImageMode = ImageMode.Download
            };
            var cmd = new ImagingCommand { Model = imagingModel };

            var response = AgentService.ExecuteCommand(cmd);
            Logger.GetLogger(this).Info("End check update, result : {0}", response.VisualResponse);

            return response.ResponseValue;
        }

        /// <summary>
        /// Downloads a profile export, replays its commands through the agent service and returns
        /// the incoming model as the success result; the results of the replayed commands are not
        /// inspected.
        /// </summary>
        private IModel ImportProfil(FtpUpdateModel model, string profilPath)
        {
            IModel response;

            var downloadModel = new DownloadModel { Path = profilPath };
            var downloadCommand = new DownloadCommand { Model = downloadModel };
            var readResponse = AgentService.ExecuteCommand(downloadCommand);

            // A response that is not a DownloadModel, such as an error from the download command,
            // is returned unchanged.
            if (readResponse.ResponseValue is DownloadModel)
            {
                var fileInfo = new System.IO.FileInfo(((DownloadModel)readResponse.ResponseValue).TargetPath);

                if (fileInfo.Exists)
                {
                    ExportConfigurationModel importConfiguration;

                    using (var stream = new System.IO.FileStream(fileInfo.FullName, System.IO.FileMode.Open))
                    {
                        importConfiguration = JsonSerializer.GetSerializer().DeSerialize(stream) as ExportConfigurationModel;
                    }

                    // The local copy is deleted after reading, whether or not it deserialized into
                    // an ExportConfigurationModel.
                    fileInfo.Delete();

                    if (importConfiguration != null)
                    {
                        foreach (var cmd in importConfiguration.Commands)
                            AgentService.ExecuteCommand(cmd as ICommand<IModelCommand>);
                    }

                    response = model;
                }
                else
                {
                    var message = $"The expected file was not found : {fileInfo.FullName}";
                    response = new ModelError { Message = message, MessageNumber = 4210694, MessageParams = new[] { fileInfo.FullName } };
                }
            }
            else
            {
                response = readResponse.ResponseValue;
            }

            return response;
        }

        /// <summary>
        /// Returns null without doing anything when the service is missing or not started, and
        /// DoUpdate passes that null back.
        /// </summary>
        private IModel Update(FtpUpdateModel model, string path)
        {
            IModel response = null;

            Logger.GetLogger(this).Debug("this.AgentService != null => {0}", this.AgentService != null);
            Logger.GetLogger(this).Debug("this.AgentService.Status == AgentStatus.Started => {0}",
                this.AgentService?.Status == AgentStatus.Started);

            if (AgentService != null && AgentService.Status == AgentStatus.Started)
            {
                // Pulsing is stopped before the write-filter check, so the restart logic below
                // runs on both branches.
                StopPulse();

                Logger.GetLogger(this).Debug("Agent update available");

                if (AgentService != null && AgentService.AgentInfo.WriteFilterState == false)
                {
                    response = ProcessSafeAgentUpdate(model, path);
                }
                else
                {
                    response = new ModelWarning
                    {
                        Message = "Cannot update the agent, write filter is enabled, must be in maintenance mode.",
                        MessageNumber = 4206605
                    };
                    Logger.GetLogger(this).Warn(response.Message);
                }

                // The success branch restarts pulsing once, after fifteen minutes, because the
                // negative period of -1 ticks turns off repetition.
                if (response is IModelError || response is IModelWarning)
                    StartPulse();
                else
                    _timer = new Timer(Timer_ElapsedAsync, null, TimeSpan.FromMinutes(15), new TimeSpan(-1));
            }

            return response;
        }

        private IModel ProcessUpdate(FtpUpdateModel model)
        {
            if (model == null)
                throw new ArgumentNullException(nameof(model));

            IModel response;

            // Only the first available kind is handled per call, in the order imaging, profile,
            // agent; a null helper means the command came back malformed.
            var ftpUpdateHelper = model.CheckUpdate;

            if (ftpUpdateHelper != null)
            {
                if (ftpUpdateHelper.ImagingUpdateAvailable)
                {
                    response = Imaging(model, ftpUpdateHelper.imagingPath);
                }
                else if (ftpUpdateHelper.ProfilUpdateAvailable)
                {
                    response = ImportProfil(model, ftpUpdateHelper.profilPath);
                }
                else if (ftpUpdateHelper.AgentUpdateAvailable)
                {
                    response = Update(model, ftpUpdateHelper.agentPath);
                }
                else
                {
                    response = new ModelWarning { Message = "Nothing to update.", MessageNumber = 4210705 };
                    Logger.GetLogger(this).Debug(response.Message);
                }
            }
            else
            {
                response = new ModelError { Message = "Cannot update - The received command contains an error.", MessageNumber = 4210706 };
                Logger.GetLogger(this).Error(response.Message);
            }

            return response;
        }

        /// <summary>
        /// Do update.
        /// </summary>
        /// <param name="model">the model contains informations about FTP and update.</param>
        public IModel DoUpdate(FtpUpdateModel model = null)
        {
            IModel retval;

            try
            {
                IModel response = null;

                // Startup mode, or a model not flagged DoByLibrary, goes through the FTP check; a
                // flagged model skips the check and is treated as an agent update.
                if (_startup || (model != null && !model.DoByLibrary))
                {
                    response = CheckUpdate();
                }
                else if (model != null)
                {
                    var uri = AgentService.AgentConfiguration.ManagerHandlerURL;
                    model.FullPath = $"{uri.Scheme}://{uri.Host}:{uri.Port}/{model.FullPath}";
                    var ftpUpdateHelper = new FtpUpdateHelper { AgentUpdateAvailable = true, agentPath = model.FullPath };
                    response = new FtpUpdateModel { CheckUpdate = ftpUpdateHelper };
                }

                if (response is FtpUpdateModel ftpUpdateModel)
                {
                    retval = ProcessUpdate(ftpUpdateModel);
                }
                else if (response != null)
                {
                    retval = response;
                    Logger.GetLogger(this).Error(retval.Message);
                }
                else
                {
                    // Reached when no model is given outside startup mode, or when the check
                    // returns no model.
                    retval = new ModelError { Message = "Error while executing update : no valid information", MessageNumber = 4210707 };
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the ArgumentNullException from ProcessUpdate, becomes a
                // ModelError whose parameter is the exception message.
                Logger.GetLogger(this).Error("Error while executing update", ex);

                var msg = $"Error while executing update : {ex.Message}";
                retval = new ModelError { Message = msg, MessageNumber = 4210708, MessageParams = new[] { ex.Message } };
            }

            return retval;
        }

        private void Timer_ElapsedAsync(object state)
        {
            // Fires once, fifteen minutes after a successful agent update, to resume pulsing.
            StartPulse();
        }
    }
}
