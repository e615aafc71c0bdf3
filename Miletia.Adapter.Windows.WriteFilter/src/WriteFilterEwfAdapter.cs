/*
 * Exposes the Enhanced Write Filter (EWF) on volume C: to the agent: it reports the current and
 * next-boot protection state and carries out enable, disable, commit and commit-and-disable
 * actions. Do routes a command to ManageEWFCommand, which switches on the requested action; a
 * command with no model yields a full status snapshot instead. Every state read goes through
 * GetEwfVolumeConfig, which opens the protected volume, copies the native configuration and
 * releases it. Enable and disable run ewfmgr through the agent's executor, while commit and
 * commit-and-disable call ewfapi.dll directly. The IsInError flag is shared state: failed state
 * reads set it, and GetWriteFilterInfo then reports the filter as not installed.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Miletia.Adapter.Common.Adapters;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Commands;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.WriteFilter;
using Miletia.Common.Command;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.WriteFilter;
using Miletia.Common.Utils;
using Miletia.Common.Windows;

#endregion

namespace Miletia.Adapter.Windows.WriteFilter
{
    /// <summary>
    /// The class serves as both the write-filter adapter and a configuration source; the agent
    /// builds it with an IExecutor, which it uses to run shell commands and to query the other
    /// write filters.
    /// </summary>
    [Guid("4E66C267-CC42-41F9-8980-C79B8E0E59DA")]
    [CompatiblePlatforms(PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows)]
    public class WriteFilterEwfAdapter : IAdapterWriteFilter, IAdapterConfiguration
    {
        #region Local Fields
        /// <summary>
        /// Availability is evaluated once, in the field initializer at construction; every
        /// availability check in the class reads this cached value, so a change on the machine is
        /// only seen by a new instance.
        /// </summary>
        bool _isAvailable = UtilsWin.GetWriteFiltersAvailability().EwfIsAvailable;
        /// <summary>
        /// Set to true by IsEnable or IsEnableOnNextState when reading the volume configuration
        /// throws; nothing in the class sets it back to false, so it stays set for the life of the
        /// instance.
        /// </summary>
        bool IsInError;

        /// <summary>
        /// In source form each backslash pair is one backslash, giving the device path \\.\c: that
        /// every EwfMgrOpenProtected call here opens.
        /// </summary>
        private const string volumeProtected = "\\\\.\\c:";
        #endregion

        #region External Methods

        /// <summary>
        /// EwfMgrOpenProtected returns a device handle that the other EwfMgr functions take;
        /// GetEwfVolumeConfig closes it with CloseHandle from kernel32.dll.
        /// </summary>
        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr EwfMgrOpenProtected(string lpVolume);
        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool EwfMgrEnable(IntPtr hDevice);
        /// <summary>
        /// Passing true for fCommit makes the disable also commit the current overlay to the
        /// volume.
        /// </summary>
        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool EwfMgrDisable(IntPtr hDevice, bool fCommit);
        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool EwfMgrCommit(IntPtr hDevice);
        /// <summary>
        /// Returns a pointer to a native configuration buffer; GetEwfVolumeConfig copies it into
        /// EwfVolumeConfig and then frees it.
        /// </summary>
        [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr EwfMgrGetProtectedVolumeConfig(IntPtr hDevice);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        #endregion

        /// <summary>
        /// Returns the value cached at construction and logs it at debug level.
        /// </summary>
        public bool IsAvailable()
        {
            Logger.GetLogger(this).Debug("Ewf is available => " + _isAvailable);
            return _isAvailable;
        }

        /// <summary>
        /// Set once by the constructor; used to run ewfmgr command lines, to ask for the list of
        /// available write filters and to supply AgentConfiguration.ParamPath.
        /// </summary>
        public IExecutor AgentService { get; private set; }

        /// <summary>
        /// Builds the summary model. Both state reads must run before the IsInError check, because
        /// a failing read is what sets the flag. Example: if reading the volume configuration
        /// throws, IsEnable returns false and sets IsInError, so the result is Installed = false
        /// even though the driver was reported as available.
        /// </summary>
        public IModel GetWriteFilterInfo()
        {
            IModel retour;

            if (_isAvailable)
            {
                var _currentState = IsEnable();
                var _nextState = IsEnableOnNextState();

                if (!IsInError)
                    retour = new WriteFilterEWFModel
                    {
                        Type = "EWF",
                        Priority = 10,
                        CurrentState = _currentState,
                        NextState = _nextState,
                        Installed = true
                    };
                else
                {
                    retour = new WriteFilterEWFModel
                    {
                        Type = "EWF",
                        Installed = false
                    };
                }
            }
            else
            {
                retour = new WriteFilterEWFModel
                {
                    Type = "EWF",
                    Installed = false
                };
            }

            return retour;
        }

        /// <summary>
        /// Always saves an enable action, whatever the current state, through the shared utility at
        /// the location given by the agent configuration's ParamPath.
        /// </summary>
        public void SaveWriteFilterState()
        {
            var command = new WriteFilterEWFCommand
            {
                Model = new WriteFilterEWFModel
                {
                    ActionExtended = WriteFilterEWFActions.EWFEnable
                }
            };
            Miletia.Common.Utils.Utils.SaveWriteFilterState(command, AgentService.AgentConfiguration.ParamPath);
        }

        /// <summary>
        /// Method to disable the current WF
        /// </summary>
        /// <returns>Instance that implement IModel</returns>
        public IModel DisableWriteFilter()
        {
            // Uses the same routine as the EWFDisable command, but without the _isAvailable check
            // that ManageEWFCommand makes.
            return DisableEWF();
        }

        /// <summary>
        /// Method to enable the current WF
        /// </summary>
        /// <returns>Instance that implement IModel</returns>
        public IModel EnableWriteFilter()
        {
            // Uses the same routine as the EWFEnable command, so it is also refused while another
            // write filter is active.
            return EnableEWF();
        }

        /// <summary>
        /// Method which execute a specific code Launch at the agent startup
        /// </summary>
        public void WriteFilterStartupCommand()
        {
            // The startup hook only logs; it does nothing else for this filter.
            Logger.GetLogger(this).Debug("Ewf WriteFilterStartupCommand");
        }

        #region Constructor

        public WriteFilterEwfAdapter(IExecutor agentService)
        {
            // Stored without a null check; later calls dereference it to run commands and read the
            // configuration path.
            AgentService = agentService;
        }
        #endregion

        #region IAdapter Methods

        /// <summary>
        /// Entry point for agent commands: a null command and a command type with a different GUID
        /// each get their own error number, and only a matching type is passed on.
        /// </summary>
        public IModel Do(ICommand<IModelCommand> command)
        {
            IModel retour = null;
            if (command != null)
            {
                // Guid.ToString gives lower-case hex with hyphens and no braces, so ToUpper makes
                // it comparable to this upper-case literal.
                if (command.GetType().GUID.ToString().ToUpper() == @"CE300AED-99B8-4F7C-9426-390BDF9D1C24")
                {
                    retour = ManageEWFCommand(command as WriteFilterEWFCommand);
                }
                else
                {
                    Logger.GetLogger(this).Error("The command passed in parameters is not supported by WriteFilterEwfAdapter");
                    retour = new ModelError { MessageNumber = 14684161, Message = $"The command passed in parameters is not supported by WriteFilterEwfAdapter" };
                }
            }
            else
            {
                Logger.GetLogger(this).Error("The command passed in parameters is null");
                retour = new ModelError { MessageNumber = 14684162, Message = $"The command passed in parameters is null" };
            }

            return retour;
        }

        /// <summary>
        /// Runs the requested action when the filter is available. Each action catches its own
        /// exceptions, and this outer catch maps anything else to error 14684163. An action value
        /// the switch does not list leaves retour null, and null is returned.
        /// </summary>
        private IModel ManageEWFCommand(WriteFilterEWFCommand command)
        {
            IModel retour = null;
            var model = command.Model;
            if (_isAvailable)
            {
                if (model != null)
                {
                    try
                    {
                        switch (model.ActionExtended)
                        {
                            case WriteFilterEWFActions.EWFEnable:
                                retour = EnableEWF();
                                break;
                            case WriteFilterEWFActions.EWFDisable:
                                retour = DisableEWF();
                                break;
                            case WriteFilterEWFActions.EWFCommit:
                                retour = CommitEWF();
                                break;
                            case WriteFilterEWFActions.EWFCommitAndDisable:
                                retour = CommitDisableEWF();
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.GetLogger(this).Error(e);
                        retour = new ModelError { MessageNumber = 14684163, Message = $"Problem during the EWF management" };
                    }
                }
                else
                {
                    // A command without a model is treated as a status request and answered with
                    // the full snapshot.
                    retour = InitializeEWFCommand();
                }
            }
            else
            {
                retour = new ModelError { MessageNumber = 14684164, Message = $"The EWF write filter is not installed, impossible to do an action on it" };
            }

            return retour;
        }

        /// <summary>
        /// Method to write actual EWF state
        /// </summary>
        private IModel CommitEWF()
        {
            try
            {
                // Opens the protected volume and commits in one step; the returned model reports
                // the states read again after the call.
                EwfMgrCommit(EwfMgrOpenProtected(volumeProtected));
                return new WriteFilterEWFModel
                {
                    BootCommand = "Commit",
                    CurrentState = IsEnable(),
                    NextState = IsEnableOnNextState()
                };
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error(e);
                return new ModelError { MessageNumber = 14684165, Message = $"Error during commit EWF" };
            }
        }

        /// <summary>
        /// Method to disable EWF for next boot
        /// </summary>
        private IModel DisableEWF()
        {
            IModel retour;
            try
            {
                // For volumes of type ewfuwf the disable goes through the commit-and-disable API
                // call; for any other type ewfmgr is run with a 30000 ms (30-second) timeout.
                if (GetEwfVolumeConfig().Type != EwfType.ewfuwf)
                {
                    var tmpCommand = new LaunchCmdCommand
                    {
                        Model = new LaunchCmdModel
                        {
                            Path = @"ewfmgr c: -disable",
                            Timeout = 30000
                        }
                    };
                    // The executor's result is not inspected; the model below reports the states
                    // read afresh from the volume afterward.
                    AgentService.ExecuteCommand(tmpCommand);

                    retour = new WriteFilterEWFModel
                    {
                        BootCommand = "Disabled",
                        CurrentState = IsEnable(),
                        NextState = IsEnableOnNextState()
                    };
                }
                else
                {
                    retour = CommitDisableEWF();
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error(e);
                retour = new ModelError { MessageNumber = 14684166, Message = $"Error during disabling EWF" };
            }

            return retour;
        }

        /// <summary>
        /// Method to Commit and disable EWF for next boot
        /// </summary>
        private IModel CommitDisableEWF()
        {
            try
            {
                // Disables with commit through the API, so pending overlay changes are kept
                // instead of discarded.
                EwfMgrDisable(EwfMgrOpenProtected(volumeProtected), true);
                return new WriteFilterEWFModel
                {
                    BootCommand = "Commit And Disable",
                    CurrentState = IsEnable(),
                    NextState = IsEnableOnNextState()
                };
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error(e);
                return new ModelError { MessageNumber = 14684167, Message = $"Error during Commit And Disable EWF" };
            }
        }

        /// <summary>
        /// Method to Enable EWF for next boot
        /// </summary>
        private IModel EnableEWF()
        {
            IModel retour;
            try
            {
                // Enabling is refused when any other write filter is on now or will be on after
                // the next reboot.
                if (!OtherWriteFilterActivated("EWF"))
                {
                    var tmpCommand = new LaunchCmdCommand
                    {
                        Model = new LaunchCmdModel
                        {
                            Path = @"ewfmgr c: -enable",
                            Timeout = 30000
                        }
                    };
                    AgentService.ExecuteCommand(tmpCommand);

                    retour = new WriteFilterEWFModel
                    {
                        BootCommand = "Enabled",
                        CurrentState = IsEnable(),
                        NextState = IsEnableOnNextState()
                    };
                }
                else
                {
                    Logger.GetLogger(this).Warn($"Impossible to enable this write filter, another write filter is running or will be running at the next reboot");
                    retour = new ModelError { MessageNumber = 14684168, Message = $"Error during enable EWF, other WF is activated" };
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error(e);
                retour = new ModelError { MessageNumber = 14684169, Message = $"Error during enable EWF" };
            }

            return retour;
        }

        private bool OtherWriteFilterActivated(string writeFilterType)
        {
            var retour = false;
            // Asks the agent for every available write filter; this depends on the executor
            // answering with an IModelList of WriteFilterModel.
            var wfInfo = AgentService.ExecuteCommand(new WriteFilterCommand { Model = new WriteFilterModel { Action = WriteFilterActions.GetAvailable } });

            if (wfInfo.ResponseValue != null && wfInfo.ResponseValue is IModelList<WriteFilterModel>)
            {
                foreach (var wf in ((IModelList<WriteFilterModel>)wfInfo.ResponseValue))
                {
                    // Entries whose Type equals writeFilterType are skipped; any other filter with
                    // CurrentState or NextState true sets the result, and the loop continues
                    // through the rest. Example: another filter that is off now but set to turn on
                    // at the next boot gives true.
                    if (wf.Type != writeFilterType)
                        if (wf.CurrentState)
                            retour = true;
                        else if (wf.NextState)
                            retour = true;
                }
            }
            else
                Logger.GetLogger(this).Warn($"Response value is null, error during GetWriteFilterInfo()");

            return retour;
        }

        /// <summary>
        /// Starts from GetWriteFilterInfo, then overwrites CurrentState and adds the EWF type, a
        /// boot-command label and whether another filter is active. Errors here return a ModelError
        /// carrying only the exception message and no message number.
        /// </summary>
        private IModel InitializeEWFCommand()
        {
            IModel retour;
            try
            {
                var model = GetWriteFilterInfo() as WriteFilterEWFModel;

                if (model != null)
                {
                    var ewfVolume = GetEwfVolumeConfig();
                    model.CurrentState = ewfVolume.State == EwfState.On;
                    model.EwfType = ewfVolume.Type;
                    // BootCmdCommitAndDisable has no case here, so BootCommand keeps whatever
                    // GetWriteFilterInfo left in it.
                    switch (ewfVolume.BootCommand)
                    {
                        case EwfCmd.BootCmdEnable:
                            model.BootCommand = "Enabled";
                            break;
                        case EwfCmd.BootCmdDisable:
                            model.BootCommand = "Disabled";
                            break;
                        case EwfCmd.BootCmdNone:
                            // No pending boot command means the next boot keeps the current state,
                            // so the label mirrors CurrentState.
                            model.BootCommand = model.CurrentState ? "Enabled" : "Disabled";
                            break;
                        case EwfCmd.BootCmdCommit:
                            model.BootCommand = "Commit";
                            break;
                    }

                    model.OtherWFActivated = OtherWriteFilterActivated("EWF");
                }
                retour = model;
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error(e);
                retour = new ModelError { Message = e.Message };
            }

            return retour;
        }

        /// <summary>
        /// Method to know if the protect is activated or not
        /// </summary>
        /// <returns>return value is true or false</returns>
        private bool IsEnable()
        {
            var retour = false;
            try
            {
                // Each call reads a fresh configuration from the volume; nothing is cached.
                if (GetEwfVolumeConfig().State == EwfState.On)
                {
                    retour = true;
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error($"Error during Get the Current State EWF");
                Logger.GetLogger(this).Error(ex);
                IsInError = true;
            }

            return retour;
        }

        /// <summary>
        /// Method to know if the protect is going to be activated or not for the next boot
        /// </summary>
        /// <returns>return value is true or false</returns>
        private bool IsEnableOnNextState()
        {
            var retour = false;
            try
            {
                // Maps the pending boot command to the next-boot state: Enable gives true, Disable
                // and CommitAndDisable give false, and None or Commit keep the current state.
                // Example: protection on with BootCmdNone gives true.
                switch (GetEwfVolumeConfig().BootCommand)
                {
                    case EwfCmd.BootCmdDisable:
                        retour = false;
                        break;
                    case EwfCmd.BootCmdEnable:
                        retour = true;
                        break;
                    case EwfCmd.BootCmdNone:
                        // IsEnable opens the volume again; if that read fails it returns false and
                        // sets IsInError on its own.
                        retour = IsEnable();
                        break;
                    case EwfCmd.BootCmdCommit:
                        retour = IsEnable();
                        break;
                    case EwfCmd.BootCmdCommitAndDisable:
                        retour = false;
                        break;
                }

                Logger.GetLogger(this).Debug("Next reboot Write Filter state : {0}", retour ? "Enable" : "Disable");
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error($"Error during Get the Current State EWF");
                Logger.GetLogger(this).Error(ex);
                IsInError = true;
            }

            return retour;
        }

        /// <summary>
        /// Each call opens a new handle to the protected volume. The finally block frees the native
        /// buffer and closes the handle unless it is zero or -1 (INVALID_HANDLE_VALUE).
        /// </summary>
        private EwfVolumeConfig GetEwfVolumeConfig()
        {
            var hDevice = EwfMgrOpenProtected(volumeProtected);
            var pConfig = IntPtr.Zero;
            try
            {
                pConfig = EwfMgrGetProtectedVolumeConfig(hDevice);
                // PtrToStructure copies the data into a managed value, so the native buffer can be
                // freed safely in the finally block after the return value is built.
                return (EwfVolumeConfig)Marshal.PtrToStructure(pConfig, typeof(EwfVolumeConfig));
            }
            finally
            {
                if (pConfig != IntPtr.Zero)
                    Marshal.FreeHGlobal(pConfig);
                if (hDevice != IntPtr.Zero && hDevice != new IntPtr(-1))
                    CloseHandle(hDevice);
            }
        }
        #endregion

        #region IAdapterConfiguration

        /// <summary>
        /// Returns a list with at most one command: the one ProcessCommand builds for this adapter,
        /// or an empty list when it returns null.
        /// </summary>
        public IList<ICommand<IModelCommand>> GetConfiguration()
        {
            IList<ICommand<IModelCommand>> retour = new List<ICommand<IModelCommand>>();
            var command = (WriteFilterEWFCommand)Miletia.Common.Utils.Utils.ProcessCommand<WriteFilterEWFCommand, WriteFilterEWFModel>(this, null);
            if (command != null)
            {
                retour.Add(command);
            }

            return retour;
        }
        #endregion
    }
}
