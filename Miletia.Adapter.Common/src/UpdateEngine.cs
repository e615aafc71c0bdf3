/*
 * Runs one agent update cycle. It first finds out what to update, either through a
 * ConfigurationFtpUpdateCommand built from the FTP settings or from a caller-supplied path on the
 * manager. It then applies at most one kind of update, in this order: imaging, then profile
 * import, then agent setup. An agent update stops the pulse engine, checks the write filter state,
 * may ask the user for confirmation and runs an external updater process with quoted arguments.
 * Every failure or refusal path starts the pulse engine again. Outcomes come back as models (the
 * input model on success, ModelError or ModelWarning otherwise) rather than as exceptions.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.DeviceConfiguration;
using Miletia.Common.Commands.Imaging;
using Miletia.Common.Commands.Notification;
using Miletia.Common.Ftp;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Models.Imaging;
using Miletia.Common.Models.ProfilManagement;
using Miletia.Common.Notification;
using Miletia.Common.Serialization;
using Miletia.Updater;
using Miletia.Common.Utils;

namespace Miletia.Adapter.Common
{
    public class UpdateEngine
    {
        private readonly IAgentService _agentService;
        private readonly bool _startup;

        public UpdateEngine(IAgentService agentService, bool startup = false)
        {
            // The startup flag changes several steps: StopPulseEngine waits for queued commands,
            // the write filter state file is turned into a reboot marker, the user is asked before
            // installing, and DoUpdate always performs the FTP check.
            _agentService = agentService;
            _startup = startup;
        }

        #region Private update methods

        private void StartPulseEngine()
        {
            // Services that do not implement IAgentCorePulseService are left alone, so starting
            // and stopping do nothing for them.
            var pulseService = _agentService as IAgentCorePulseService;
            if(pulseService != null)
                pulseService.PulseEngine.Start();
        }

        private void StopPulseEngine()
        {
            var pulseService = _agentService as IAgentCorePulseService;
            if(pulseService != null)
                if (_agentService != null)
                {
                    pulseService.PulseEngine.Stop();
                    // At startup this polls once a second until the command queue is empty or the
                    // agent leaves the Started status. With no such change it waits without limit.
                    while (_startup && pulseService.CommandInQueue > 0 && _agentService.Status == AgentStatus.Started)
                    {
                        Thread.Sleep(1000);
                    }
                }
        }

        /// <summary>
        /// Check update (with FTP)
        /// </summary>
        /// <returns>Model</returns>
        private IModel CheckUpdate()
        {
            Logger.GetLogger(this).Info("Start check update");
            int port;
            // The port falls back to 21 when the configured text does not parse or parses to 0.
            // For example "" or "0" gives 21, and "2121" gives 2121.
            var result = int.TryParse(_agentService.AgentConfiguration.FtpPort, out port);
            var model = new FtpUpdateModel
            {
                Action = FtpUpdateAction.Check,
                Address = _agentService.AgentConfiguration.FtpAddress,
                Login = _agentService.AgentConfiguration.FtpLogin,
                Password = _agentService.AgentConfiguration.FtpPassword,
                Path = _agentService.AgentConfiguration.FtpPath,
                Port = !result || port == 0 ? 21 : port,
            };

            var command = new ConfigurationFtpUpdateCommand { Model = model };

            //init response
            var response = _agentService.ExecuteCommand(command);

            // The caller gets ResponseValue, which DoUpdate checks: an FtpUpdateModel continues to
            // ProcessUpdate, and any other model is returned as an error.
            Logger.GetLogger(this).Info("End check update, result : {0}", response.VisualResponse);

            return response.ResponseValue;
        }

        /// <summary>
        /// Process imaging update after check
        /// </summary>
        /// <param name="model">FtpUpdateModel</param>
        /// <param name="path">File path</param>
        /// <returns>IModel</returns>
        private IModel ProcessImagingUpdate(FtpUpdateModel model, string path)
        {
            Logger.GetLogger(this).Info("Start imaging");

            // The imaging command reuses the FTP server settings from the checked model, with the
            // image name taken from the update path.
            var modelImaging = new ImagingModel
            {
                ServerUrl = model.Address,
                ServerLogin = model.Login,
                ServerPassword = model.Password,
                ServerPort = model.Port.ToString(CultureInfo.InvariantCulture),
                ImageName = path,
                ServerPath = model.Path,
                ImageMode = ImageMode.AutomaticUnstitch,
            };

            var commandImaging = new ImagingCommand { Model = modelImaging };

            //init response
            var response = _agentService.ExecuteCommand(commandImaging);

            Logger.GetLogger(this).Info("End check update, result : {0}", response.VisualResponse);

            return response.ResponseValue;
        }

        /// <summary>
        /// Process profil update after check
        /// </summary>
        /// <param name="model">Model</param>
        /// <param name="path">File path</param>
        /// <returns>Model</returns>
        private IModel ProcessProfilUpdate(FtpUpdateModel model, string path)
        {
            IModel result = null;

            //First step, download
            var modelDownload = new DownloadModel
            {
                Path = path
            };

            var downloadCommand = new DownloadCommand { Model = modelDownload };

            //init response
            var responseDownload = _agentService.ExecuteCommand(downloadCommand);

            //Download success
            if (responseDownload.ResponseValue is DownloadModel)
            {
                //Second step, import
                var file = new FileInfo((responseDownload.ResponseValue as DownloadModel).TargetPath);

                //file exist
                if (file.Exists)
                {
                    // Get all commands
                    ExportConfigurationModel exportModel;
                    // The stream is closed by the using block before the file is deleted, and the
                    // file is deleted even when deserialization yields no
                    // ExportConfigurationModel.
                    using (Stream stream = new FileStream(file.FullName, FileMode.Open))
                    {
                        exportModel = Serializer.GetSerializer(null).DeSerialize(stream) as ExportConfigurationModel;
                    }

                    //Delete profil to import
                    file.Delete();

                    // Execute commands
                    if (exportModel != null)
                    {
                        // Each imported command runs in order, and their responses are not
                        // inspected, so one failing command does not stop the rest or change the
                        // result.
                        foreach (var executableCommand in exportModel.Commands)
                        {
                            _agentService.ExecuteCommand(executableCommand as ICommand<IModelCommand>);
                        }
                    }

                    // Success is signalled by returning the caller's FtpUpdateModel, including
                    // when the file held no commands.
                    result = model;
                }
                else //Error : File doesn't exist
                {
                    string msg = string.Format("The expected file was not found : {0}", file.FullName);
                    result = new ModelError()
                    {
                        Message = msg,
                        MessageNumber = 4210694,
                        MessageParams = new string[]{file.FullName}
                    };
                }
            }
            else //Error : Use new Model
            {
                result = responseDownload.ResponseValue;
            }

            return result;
        }

        private IModel ProcessAgentUpdate(FtpUpdateModel model, string path)
        {
            IModel result = null;
            // The pulse engine is stopped before any check, so every path below that does not
            // launch the updater has to start it again.
            this.StopPulseEngine();

            // if WF not active OR UWF//
            if (_agentService != null && _agentService.Status == AgentStatus.Started)
            {
                Logger.GetLogger(this).Debug("Agent update available");
                // The update goes ahead only when the write filter is off or its type is "UWF".
                // Any other active filter blocks it with a warning.
                if (_agentService != null && (!_agentService.AgentInfo.WriteFilterState || _agentService.AgentInfo.WriteFilterType == "UWF"))
                {
                    result = this.ProcessSafeAgentUpdate(model, path);
                } else
                {
                    result = new ModelWarning
                    {
                        Message = "Cannot update the agent, write filter is enabled, must be in maintenance mode.",
                        MessageNumber = 4206605
                    };
                    Logger.GetLogger(this).Warn(result.Message);
                    this.StartPulseEngine();
                }
            } else
            {
                // When the agent is not Started, the engine is restarted and null is returned,
                // with no error model.
                this.StartPulseEngine();
            }

            return result;
        }

        private IModel LaunchUpdater(string path, string parameters)
        {
            IModel ret = null;

            Logger.GetLogger(this).Info("Launch Updater");
            Logger.GetLogger(this).Debug("Start info : {0} {1}", path, parameters);

            try
            {
                // The call blocks until the updater exits. An exit code of 0 or below counts as
                // success and leaves ret null.
                var process = Process.Start(new ProcessStartInfo(path, parameters));
                if (process != null)
                {
                    process.WaitForExit();
                    if (process.ExitCode > 0)
                    {
                        // A positive exit code is cast to UpdaterExitCode, and its name is put
                        // into both the message and MessageParams.
                        var errorCode = (UpdaterExitCode)process.ExitCode;

                        string msg = string.Format("The updater has exited with an error ! Code : {0}", errorCode.ToString());
                        ret = new ModelError()
                        {
                            Message = msg,
                            MessageNumber = 4210695,
                            MessageParams = new string[]{ errorCode.ToString() }
                        };
                    }
                }
                else
                {
                    const string msg = "The updater could not be launched.";
                    ret = new ModelError()
                    {
                        Message = msg,
                        MessageNumber = 4210696
                    };
                }

            }
            catch (Exception ex)
            {
                string msg = string.Format("Error while executing process Updater : {0}", ex.Message);
                ret = new ModelError()
                {
                    Message = msg,
                    MessageNumber = 4210697,
                    MessageParams = new string[]{ ex.Message }
                };
            }

            // The pulse engine is restarted only on failure. After a successful update it stays
            // stopped.
            if (ret != null)
                this.StartPulseEngine();

            return ret;
        }

        public static void RemoveUpdaterFromBinFolder(string updaterPath)
        {
            // The file is deleted only when it exists and sits directly in the current working
            // directory. Any other path is ignored.
            if (File.Exists(updaterPath) && Path.GetDirectoryName(updaterPath) == Environment.CurrentDirectory)
            {
                Timer CleanUpdaterFileTimer = null;
                // The timer fires once after 30 seconds (a period of -1 disables repeats). The
                // local variable is captured so the callback can dispose the timer after a
                // successful delete. A failed delete is logged and is not retried.
                CleanUpdaterFileTimer = new Timer(obj =>
                {
                    try
                    {
                        File.Delete(updaterPath);
                        CleanUpdaterFileTimer.Dispose();
                    }
                    catch (Exception e)
                    {
                        Logger.GetLogger(typeof(UpdateEngine)).Warn("An error occured while deleting the updater file : ", e);
                    }
                }, null, 30000, -1);
            }
        }

        private static string QuoteArgument(string value)
        {
            // Wraps the value in double quotes using Windows argument-parsing rules. A run of
            // backslashes is doubled and gets one more when it precedes a quote, and is left as is
            // before other characters. For example a"b becomes "a\"b", and null becomes "".
            var builder = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                }
                else if (c == '"')
                {
                    builder.Append('\\', backslashes * 2 + 1).Append('"');
                    backslashes = 0;
                }
                else
                {
                    builder.Append('\\', backslashes).Append(c);
                    backslashes = 0;
                }
            }
            // Backslashes at the end are doubled so that they do not escape the closing quote. For
            // example C:\dir\ becomes "C:\dir\\".
            builder.Append('\\', backslashes * 2).Append('"');
            return builder.ToString();
        }

        private IModel ProcessSafeAgentUpdate(FtpUpdateModel model, string path)
        {
            IModel Result = null;
            var doReboot = false;
            // Only at startup on a local server: a non-empty WriteFilterState.xml in ParamPath is
            // replaced by an empty FbwfInstaller file in the same folder, and the updater is told
            // to reboot.
            if (this._startup && this._agentService.AgentInfo.IsLocalServer)
            {
                var profilPathDir = new DirectoryInfo(this._agentService.AgentConfiguration.ParamPath);
                if (profilPathDir.Exists)
                {
                    var files = profilPathDir.GetFiles();
                    if (files.Length != 0)
                    {
                        foreach (var file in files)
                        {
                            if (file.Name == "WriteFilterState.xml" && file.Length > 0)
                            {
                                Logger.GetLogger(this).Debug("Create the FbwfInstaller file for the setup");
                                using (File.Create(string.Format("{0}{1}{2}", this._agentService.AgentConfiguration.ParamPath, Path.DirectorySeparatorChar, "FbwfInstaller"))) { }

                                doReboot = true;
                                file.Delete();
                                break;
                            }
                        }
                    }
                }
            }
            // The updater executable is expected in the current working directory, named after
            // OemConfiguration.UpdaterName.
            var updaterPath = Path.Combine(Environment.CurrentDirectory, OemConfiguration.UpdaterName + ".exe");

            Logger.GetLogger(this).Debug("DoReboot : " + doReboot.ToString());
            Logger.GetLogger(this).Info("Auto update agent, write filter OFF");
            Logger.GetLogger(this).Info("Path to the setup => {0}", path);
            Logger.GetLogger(this).Debug("Path to the updater => {0}", updaterPath);
            // The setup path is quoted so that spaces or quotes in it stay a single argument after
            // the -f switch.
            var process = string.Format("-f {0} -s -d -w", QuoteArgument(path)); //Full setup - Silent - Debug - WriteFilter Off
            if (doReboot)
            {
                process += " -r";
                Logger.GetLogger(this).Debug("Adding reboot parameter to updater process");
            }

            var userRejected = false;

            // The user is asked only at startup and only when no reboot is planned. An update
            // requested at any other time installs without asking.
            if (this._startup && !doReboot)
            {
                string title = Localization.Instance["FtpUpdate_UpdateAvailable_Title"];
                string message = Localization.Instance["FtpUpdate_UpdateAvailable_QuestionInstall"];
                var msg = new NotificationMessage(title, message, NotificationType.YesOrNo, 120);
                var cmd = new NotificationCommand { Notification = msg };
                var res = _agentService.ExecuteCommand(cmd);
                // Only an explicit No counts as a rejection. Any other response lets the update go
                // ahead.
                if (res.NotificationResponse == NotificationResponse.No)
                    userRejected = true;
            }

            if (!userRejected)
            {
                // A null return from LaunchUpdater means success, and it is replaced by the input
                // model so that the caller gets a non-null result.
                var errorResult = this.LaunchUpdater(updaterPath, process);
                if (errorResult == null)
                    errorResult = model;
                Result = errorResult;
            }
            else
            {
                string msg = "The update have been rejected by the user.";
                Result = new ModelWarning
                {
                    Message = msg,
                    MessageNumber = 4210704
                };
                this.StartPulseEngine();
            }

            return Result;
        }

        /// <summary>
        /// Process the update according to the check
        /// </summary>
        /// <param name="model">Parameters : UpdateModel</param>
        /// <returns>IModel</returns>
        private IModel ProcessUpdate(FtpUpdateModel model)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            IModel Result = null;

            // The branches are exclusive and checked in the order imaging, profile, agent. When
            // several updates are flagged, only the first one runs in this call.
            var check = model.CheckUpdate;

            if (check != null)
            {
                if (check.ImagingUpdateAvailable)
                {
                    Result = ProcessImagingUpdate(model, check.imagingPath);
                } else if (check.ProfilUpdateAvailable)
                {
                    Result = ProcessProfilUpdate(model, check.profilPath);
                } else if (check.AgentUpdateAvailable)
                {
                    //agent update
                    Result = ProcessAgentUpdate(model, check.agentPath);
                }
                else
                {
                    const string msg = "Nothing to update.";
                    Result = new ModelWarning
                    {
                        Message = msg,
                        MessageNumber = 4210705
                    };
                    Logger.GetLogger(this).Debug(Result.Message);
                }
            }
            else
            {
                const string msg = "Cannot update - The received command contains an error.";
                Result = new ModelError()
                {
                    Message = msg,
                    MessageNumber = 4210706
                };
                Logger.GetLogger(this).Error(Result.Message);
            }

            return Result;
        }

        #endregion

        #region Public methods

        public IModel DoUpdate(FtpUpdateModel model = null)
        {
            IModel mResult = null;
            try
            {
                IModel ftpModel = null;
                // Because && binds tighter than ||, the FTP check runs at startup whatever the
                // model is, or when a model is given with DoByLibrary false. A null model outside
                // startup falls through to the "no valid information" error.
                if (this._startup || model != null && !model.DoByLibrary)
                    ftpModel = this.CheckUpdate();
                else if (model != null)
                {
                    var uriManager = this._agentService.AgentConfiguration.ManagerHandlerURL;
                    model.FullPath = string.Format("{0}://{1}:{2}/{3}", uriManager.Scheme, uriManager.Host, uriManager.Port, model.FullPath);
                    ftpModel = new FtpUpdateModel
                    {
                        CheckUpdate = new FtpUpdateHelper { AgentUpdateAvailable = true, agentPath = model.FullPath }
                    };

                }

                // Any non-FtpUpdateModel response, such as a ModelError from the check command, is
                // returned unchanged and its message is logged.
                if (ftpModel is FtpUpdateModel)
                {
                    mResult = this.ProcessUpdate((FtpUpdateModel)ftpModel);
                }
                else if (ftpModel != null)
                {
                    mResult = ftpModel;
                    Logger.GetLogger(this).Error(mResult.Message);
                }
                else
                {
                    var msg = string.Format("Error while executing update : no valid information");
                    mResult = new ModelError
                    {
                        Message = msg,
                        MessageNumber = 4210707
                    };
                }
            } catch (Exception ex)
            {
                // Any exception thrown during the cycle, including the ArgumentNullException from
                // ProcessUpdate, ends up here as a ModelError with the exception message.
                Logger.GetLogger(this).Error(ex);
                string msg = string.Format("Error while executing update : {0}", ex.Message);
                mResult = new ModelError
                {
                    Message = msg,
                    MessageNumber = 4210708,
                    MessageParams = new string[]{ex.Message}
                };
            }

            return mResult;
        }

        #endregion
    }
}
