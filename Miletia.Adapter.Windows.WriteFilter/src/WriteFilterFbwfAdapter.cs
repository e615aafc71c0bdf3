/*
 * Adapts the agent's generic command model to the File-Based Write Filter through an
 * IFbwfConnector obtained once per instance. Do routes a command by its type GUID, and ManageFbwf
 * then dispatches on the model's ActionExtended to enable or disable the filter, edit exclusions,
 * commit or restore cached files, set the cache threshold or arm memory alerts. Most successful
 * actions end in InitWriteFilter, which rebuilds a full WriteFilterFBWFModel from live connector
 * queries and from the agent configuration, so callers get fresh state back. Failures are returned
 * as ModelError values with fixed message numbers instead of being thrown. The two cache-threshold
 * subscriptions live in static fields shared by every instance, and WriteFilterStartupCommand
 * re-arms them from saved configuration without writing that configuration back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Miletia.Adapter.Common.Adapters;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Common.Commands.Notification;
using Miletia.Common.Commands.WriteFilter;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Models.WriteFilter;
using Miletia.Common.Notification;
using Miletia.Common.Utils;
using Miletia.Common.Windows;
using Miletia.FbwfNet;
using Miletia.FbwfNet.Events;

namespace Miletia.Adapter.Windows.WriteFilter
{
    /// <summary>
    /// GuidAttribute gives this type a fixed GUID that Type.GUID returns, the same mechanism Do
    /// relies on when it compares incoming command types by GUID string.
    /// </summary>
    [CompatiblePlatforms(PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows)]
    [Guid("98E1572C-39BB-401C-8771-6D5CE366FF31")]
    public class WriteFilterFbwfAdapter : IAdapterWriteFilter, IAdapterConfiguration
    {
        /// <summary>
        /// Static, so one warning subscription exists per process whatever the number of adapter
        /// instances; ManageAlert disposes the previous one before it stores a replacement.
        /// </summary>
        private static CacheThresholdEvent warningNotification;
        /// <summary>
        /// Critical counterpart of warningNotification, replaced and disposed in the same way by
        /// ManageAlert.
        /// </summary>
        private static CacheThresholdEvent criticalNotification;

        public IExecutor AgentService { get; private set; }
        /// <summary>
        /// Created when the instance is constructed, and used by every filter query and change in
        /// this class.
        /// </summary>
        private readonly IFbwfConnector fbwfConnector = FbwfConnectorFactory.GetFbwfConnector();
        /// <summary>
        /// Read once when the instance is built, so later installation or removal of the filter is
        /// not seen until a new adapter is created.
        /// </summary>
        private bool _isAvailable = UtilsWin.GetWriteFiltersAvailability().FbwfIsAvailable;

        public WriteFilterFbwfAdapter(IExecutor agentService)
        {
            AgentService = agentService;
        }

        public bool IsAvailable()
        {
            return _isAvailable;
        }

        /// <summary>
        /// Returns a ModelError rather than throwing for a null or unsupported command, with
        /// 14688257 for an unsupported command and 14688258 for null.
        /// </summary>
        public IModel Do(ICommand<IModelCommand> command)
        {
            if (command != null)
            {
                // Type.GUID comes from the command class's GuidAttribute; its string form is
                // upper-cased so the comparison matches the upper-case constant whatever case
                // ToString produces.
                if (command.GetType().GUID.ToString().ToUpper() == "AB61BEAF-4812-4C59-90A2-C539B42672BD")
                    return ManageFbwf(command as WriteFilterFBWFCommand);
                // The information of every write filter is gathered by the common adapter.
                if (command.GetType().GUID.ToString().ToUpper() == WriteFilterInfoCommand.GUID)
                    return Miletia.Adapter.Common.AdapterFactory.GetInstance().GetAdapterCommon(AgentService).Do(command);
                // Reached when the command's type GUID matches neither the fixed GUID above nor
                // WriteFilterInfoCommand.GUID.
                Logger.GetLogger(this).Error("The command passed in parameters is not supported by WriteFilterFbwfAdapter");
                return new ModelError
                           {
                               MessageNumber = 14688257,
                               Message = "The command passed in parameters is not supported by WriteFilterFbwfAdapter"
                           };
            }
            Logger.GetLogger(this).Error("The command passed in parameters is null");
            return new ModelError
                       {
                           MessageNumber = 14688258,
                           Message = "The command passed in parameters is null"
                       };
        }

        /// <summary>
        /// Dispatches one FBWF command; a missing model is not treated as an error and returns the
        /// full current state from InitWriteFilter instead.
        /// </summary>
        private IModel ManageFbwf(WriteFilterFBWFCommand command)
        {
            Logger.GetLogger(this).Info("Manage FBWF");
            IModel result = null;
            // Every action is refused with 14688259 when the availability check made at
            // construction found no FBWF.
            if (_isAvailable)
            {
                Logger.GetLogger().Info("Write Filter Available !");
                var model = command.Model;
                Logger.GetLogger().Debug(string.Format("WriteFilterFBWFModel is null : {0}", model == null));
                if (model != null)
                {
                    Logger.GetLogger().Info(string.Format("WriteFilterFBWFModel action : {0}", model.ActionExtended.ToString()));
                    // An ActionExtended value with no case here leaves result null, so Do returns
                    // null for it.
                    switch (model.ActionExtended)
                    {
                        case WriteFilterFBWFActions.EnableWriteFilter:
                            result = EnableWriteFilter();
                            break;
                        case WriteFilterFBWFActions.DisableWriteFilter:
                            result = DisableWriteFilter();
                            break;
                        case WriteFilterFBWFActions.ReplaceExclusions:
                            result = ReplaceExclusions(command);
                            break;
                        case WriteFilterFBWFActions.AddExclusions:
                        case WriteFilterFBWFActions.DeleteExclusions:
                            result = ManageExclusion(command);
                            break;
                        // The requested state is inverted before the query: a CurrentState of
                        // false asks about the next session and true asks about the current one.
                        // The model comes back only when that query returns true; otherwise result
                        // stays null.
                        case WriteFilterFBWFActions.IsFilterEnable:
                            if (IsEnable(!model.CurrentState))
                                result = model;
                            break;
                        // Commit and restore share one path because ManageCache switches on the
                        // same action for each file.
                        case WriteFilterFBWFActions.CommitFile:
                        case WriteFilterFBWFActions.RestoreFile:
                            result = ManageCache(command);
                            break;
                        case WriteFilterFBWFActions.Alert:
                            result = ManageAlert(command);
                            break;
                        case WriteFilterFBWFActions.SetCacheSize:
                            result = SetCacheSize(command);
                            break;
                    }
                }
                else
                    result = InitWriteFilter();
            }
            else
            {
                result = new ModelError
                             {
                                 MessageNumber = 14688259,
                                 Message = "The FBWF write filter is not installed, impossible to do an action on it"
                             };
            }
            return result;
        }

        /// <summary>
        /// Turns the filter on only when no other write filter is active now or scheduled for the
        /// next session. Success returns a model with only NextState set, since the change applies
        /// from the next session.
        /// </summary>
        public IModel EnableWriteFilter()
        {
            Logger.GetLogger(this).Debug("Begin EnableFilter");
            IModel result;
            try
            {
                // Queries the agent for every write filter and ignores entries whose Type is
                // "FBWF", so only the other filters can block this one.
                if (!OtherWriteFilterActivated("FBWF"))
                {
                    fbwfConnector.EnableFilter();
                    result = new WriteFilterFBWFModel {NextState = true};
                }
                else
                {
                    Logger.GetLogger(this).Warn("Impossible to enable this write filter, another write filter is running or will be running at the next reboot");
                    result = new ModelError
                                 {
                                     MessageNumber = 14688260,
                                     Message = "Error during enable FBWF, Other WF is activated"
                                 };
                }
            }
            catch (Exception e)
            {
                // Any connector or agent exception is logged and reported as 14688261, distinct
                // from the 14688260 returned when another filter blocks the change.
                Logger.GetLogger(this).Error(e);
                result = new ModelError
                             {
                                 MessageNumber = 14688261,
                                 Message = "Error during enable FBWF"
                             };
            }
            Logger.GetLogger(this).Debug("End EnableFilter");
            return result;
        }

        /// <summary>
        /// Returns true if any listed write filter whose Type differs from writeFilterType is on in
        /// either the current or the next session. An error response or a null value counts as no
        /// other filter active, so enabling is not blocked in that case.
        /// </summary>
        private bool OtherWriteFilterActivated(string writeFilterType)
        {
            Logger.GetLogger(this).Debug("Begin OtherWriteFilterActivated");
            var isActivated = false;
            // The request goes through the agent's executor instead of this adapter, so the answer
            // covers every write filter the agent knows about.
            var response = AgentService.ExecuteCommand(new WriteFilterCommand { Model = new WriteFilterModel { Action = WriteFilterActions.GetWriteFilterInfo } });
            if (!(response.ResponseValue is IModelError))
            {
                if (response.ResponseValue != null)
                {
                    // A non-error, non-null response is cast directly to a list of
                    // WriteFilterModel, so any other response type throws here.
                    var writeFilter = (IModelList<WriteFilterModel>)response.ResponseValue;
                    foreach (var writeFilterModel in writeFilter)
                    {
                        // For example, with an EWF entry whose CurrentState is false and NextState
                        // is true, the result is true; an FBWF entry is skipped even when it is
                        // on.
                        if (writeFilterModel.Type != writeFilterType)
                        {
                            if (writeFilterModel.CurrentState)
                                isActivated = true;
                            if (writeFilterModel.NextState)
                                isActivated = true;
                        }
                    }
                }
                else
                    Logger.GetLogger(this).Warn("Response value is null, error during GetWriteFilterInfo()");
            }
            Logger.GetLogger(this).Debug("End OtherWriteFilterActivated");
            return isActivated;
        }

        /// <summary>
        /// Applies only to next-session exclusions; the current-session list is neither read nor
        /// changed by this method.
        /// </summary>
        private IModel ReplaceExclusions(WriteFilterFBWFCommand command)
        {
            Logger.GetLogger(this).Debug("Begin ReplaceExclusions");
            IModel result = null;
            var model = command.Model;
            if (model != null)
            {
                // Every exclusion in the next-session list is removed first and then the
                // requested next-session list is added, so the new list replaces the old one
                // instead of being merged into it.
                var lst = GetFileExclusions();
                foreach (var exc in lst.NextSession)
                    fbwfConnector.RemoveExclusion(exc);
                foreach (var exc in model.FileExclusions.NextSession)
                    fbwfConnector.AddExclusion(exc);
                // The returned model is built after the changes, so it shows the exclusion lists
                // as the connector now reports them.
                result = InitWriteFilter();
            }
            else
            {
                Logger.GetLogger(this).Error("Model of WriteFilterFBWFCommand is null");
                result = new ModelError
                             {
                                 MessageNumber = 14688262,
                                 Message = "Model of WriteFilterFBWFCommand is null"
                             };
            }
            Logger.GetLogger(this).Debug("End ReplaceExclusions");
            return result;
        }

        /// <summary>
        /// Adds or removes one exclusion named by model.Path. When the path exists as a file or
        /// directory, the connector receives a FileSystemInfo; otherwise it receives the raw path
        /// string.
        /// </summary>
        private IModel ManageExclusion(WriteFilterFBWFCommand command)
        {
            Logger.GetLogger(this).Debug("Begin ManageExclusion");
            IModel result = null;
            var model = command.Model;
            if (model != null)
            {
                FileSystemInfo f = null;
                // A path that is both a file and a directory cannot occur, but if both checks
                // passed the DirectoryInfo assignment below would win because it runs second.
                if (File.Exists(model.Path))
                {
                    f = new FileInfo(model.Path);
                }
                if (Directory.Exists(model.Path))
                {
                    f = new DirectoryInfo(model.Path);
                }
                // A null or empty path skips the switch and InitWriteFilter, so result stays null
                // and the caller receives null rather than an error.
                if (!string.IsNullOrEmpty(model.Path))
                {
                    switch (model.ActionExtended)
                    {
                        case WriteFilterFBWFActions.AddExclusions:
                            if (f != null)
                            {
                                fbwfConnector.AddExclusion(f);
                            }
                            else
                            {
                                fbwfConnector.AddExclusion(model.Path);
                            }
                            break;
                        case WriteFilterFBWFActions.DeleteExclusions:
                            if (f != null)
                            {
                                fbwfConnector.RemoveExclusion(f);
                            }
                            else
                            {
                                fbwfConnector.RemoveExclusion(model.Path);
                            }
                            break;
                    }
                    result = InitWriteFilter();
                }
            }
            else
            {
                Logger.GetLogger(this).Error("Model of WriteFilterFBWFCommand is null");
                result = new ModelError
                             {
                                 MessageNumber = 14688262,
                                 Message = "Model of WriteFilterFBWFCommand is null"
                             };
            }
            Logger.GetLogger(this).Debug("End ManageExclusion");
            return result;
        }

        /// <summary>
        /// Commits or restores every file named in model.CacheFileList. Each entry may hold several
        /// paths joined by commas, which are split and handled one at a time.
        /// </summary>
        private IModel ManageCache(WriteFilterFBWFCommand command)
        {
            Logger.GetLogger(this).Debug("Begin ManageCache");
            IModel result = null;
            var model = command.Model;
            if (model != null)
            {
                var filePaths = model.CacheFileList;
                foreach (var path in filePaths)
                {
                    // For example, the entry "c:\a.txt,c:\b.txt" yields two FileInfo objects, and
                    // each is committed or restored separately.
                    var pathArray = path.Split(',');
                    foreach (var filesPath in pathArray)
                    {
                        var f = new FileInfo(filesPath);
                        switch (model.ActionExtended)
                        {
                            case WriteFilterFBWFActions.CommitFile:
                                fbwfConnector.CommitFile(f);
                                // Result becomes the incoming model only after at least one file
                                // is handled, so an empty CacheFileList returns null; an exception
                                // from the connector is not caught here and reaches the caller.
                                result = model;
                                break;
                            case WriteFilterFBWFActions.RestoreFile:
                                fbwfConnector.RestoreFile(f);
                                result = model;
                                break;
                        }                        
                    }
                }
            }
            else
            {
                Logger.GetLogger(this).Error("Model of WriteFilterFBWFCommand is null");
                // Uses 14688263 for a null model, while ReplaceExclusions and ManageExclusion use
                // 14688262 for the same condition.
                result = new ModelError
                             {
                                 MessageNumber = 14688263,
                                 Message = "Model of WriteFilterFBWFCommand is null"
                             };
            }
            Logger.GetLogger(this).Debug("End ManageCache");
            return result;
        }

        /// <summary>
        /// Re-registers the warning and critical cache-threshold notifications from the model's
        /// percentages. saveToConfigFile controls whether those values are also written to the
        /// agent configuration; the startup path passes false because it reads them from there.
        /// </summary>
        private IModel ManageAlert(WriteFilterFBWFCommand command, bool saveToConfigFile = true)
        {
            Logger.GetLogger(this).Debug("Begin ManageAlert");
            IModel result;
            var model = command.Model;
            try
            {
                //Désabonnement aux events                
                fbwfConnector.UninitializeNotifications();
                // Notification support is reset before any threshold is registered, whether or not
                // a model was supplied.
                fbwfConnector.InitializeNotifications();

                var memoryAlertWarning = new CacheThresholdEventHandler(MemoryAlertWarning);
                var memoryAlertCritical = new CacheThresholdEventHandler(MemoryAlertCritical);

                if (model != null)
                {
                    // The connector's threshold in bytes is converted to whole MiB; integer
                    // division drops any remainder.
                    var thresholdSize = (int)(fbwfConnector.GetMemoryUsage().CurrentCacheThreshold / 1024 / 1024);
                    // Each percentage is taken off the threshold with integer arithmetic. For
                    // example, a 256 MiB threshold with LowMemoryWarning 20 gives 256 - 5120/100 =
                    // 256 - 51 = 205, and LowMemoryCritical 10 gives 256 - 25 = 231. A percentage
                    // above 100 makes the difference negative before the cast to uint.
                    var warningCachePercentage = (uint)(thresholdSize - ((thresholdSize * model.LowMemoryWarning) / 100));
                    var criticalCachePercentage = (uint)(thresholdSize - ((thresholdSize * model.LowMemoryCritical) / 100));

                    Logger.GetLogger(this).Debug("ThresholdSize cache value: {0}", thresholdSize);

                    Logger.GetLogger(this).Debug("warning cache value: {0}", warningCachePercentage);
                    Logger.GetLogger(this).Debug("critical cache value: {0}", criticalCachePercentage);

                    // The old subscriptions are disposed before new ones are stored in the static
                    // fields, so only one warning and one critical subscription are held at a
                    // time.
                    if (warningNotification != null)
                        warningNotification.Dispose();
                    if (criticalNotification != null)
                        criticalNotification.Dispose();

                    //On souscrit à l'event
                    warningNotification = fbwfConnector.CacheThresholdNotification("warningNotification", warningCachePercentage, memoryAlertWarning);
                    criticalNotification = fbwfConnector.CacheThresholdNotification("criticalNotification", criticalCachePercentage, memoryAlertCritical);

                    // TimeBeforeReboot is saved too, although it is not used here;
                    // MemoryAlertCritical and GetFbwfInfo read it back from configuration.
                    if (saveToConfigFile)
                    {
                        Logger.GetLogger(this).Debug("Save info alert into config file");
                        AgentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.FbwfLowMemoryWarning, model.LowMemoryWarning.ToString());
                        AgentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.FbwfLowMemoryCritical, model.LowMemoryCritical.ToString());
                        AgentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.FbwfTimeBeforeReboot, model.TimeBeforeReboot.ToString());
                    }
                }
                // Also reached with a null model, in which case only the notification reset above
                // has taken effect.
                result = InitWriteFilter();
            }
            catch (Exception e)
            {
                // Any failure, including in the threshold computation or in the configuration
                // writes, is reported as 14688264; subscriptions replaced before the failure stay
                // in place.
                Logger.GetLogger(this).Error(e);
                result = new ModelError
                {
                    MessageNumber = 14688264,
                    Message = "Error during alert management"
                };
            }
            Logger.GetLogger(this).Debug("End ManageAlert");
            return result;
        }

        /// <summary>
        /// Handler for the warning threshold: it sends the user a localized alert shown for 60
        /// seconds and takes no further action.
        /// </summary>
        private void MemoryAlertWarning(object sender, EventArgs eventArgs)
        {
            Logger.GetLogger(this).Debug("Event MemoryAlertWarning raised");
            AgentService.ExecuteCommand(new NotificationCommand
                                        {
                                            Notification = new NotificationMessage
                                                           {
                                                               DisplayTime = 60,
                                                               Message = Localization.Instance["WriteFilter_Fbwf_WarningAlertMemory_Level"] + Environment.NewLine + Localization.Instance["WriteFilter_Fbwf_WarningAlertMemory_Warning"],
                                                               Title = Localization.Instance["WriteFilter_Fbwf_WarningAlertMemory_Title"],
                                                               Type = NotificationType.Alert
                                                           }
                                        });
        }

        /// <summary>
        /// Handler for the critical threshold: it asks the agent to reboot, with a localized prompt
        /// shown for the configured delay.
        /// </summary>
        private void MemoryAlertCritical(object sender, EventArgs eventArgs)
        {
            Logger.GetLogger(this).Debug("Event MemoryAlertCritical raised");
            var timeBeforeReboot = AgentService.AgentConfiguration.FbwfTimeBeforeReboot;
            // 120 seconds is used when no delay is configured; a configured value that is not
            // numeric makes Convert.ToInt32 throw inside the event handler.
            var timeBeforeRebootInSecond = 120;
            if (!string.IsNullOrEmpty(timeBeforeReboot))
            {
                timeBeforeRebootInSecond = Convert.ToInt32(timeBeforeReboot);
            }
            // DisplayTime equals the reboot delay, and the same number is the first format
            // argument of the reboot message. The choice message receives the localized yes and no
            // words as its first and second arguments.
            var notificationMsg = new NotificationMessage
                                  {
                                      DisplayTime = timeBeforeRebootInSecond,
                                      Message = Localization.Instance["WriteFilter_Fbwf_AskRebootCriticalAlertMemory_Level"] + Environment.NewLine +
                                                string.Format(Localization.Instance["WriteFilter_Fbwf_AskRebootCriticalAlertMemory_Reboot"], timeBeforeRebootInSecond) + Environment.NewLine +
                                                string.Format(Localization.Instance["WriteFilter_Fbwf_AskRebootCriticalAlertMemory_Choice"], Localization.Instance["Common_Yes"],
                                                              Localization.Instance["Common_No"]),
                                      Title = Localization.Instance["WriteFilter_Fbwf_AskRebootCriticalAlertMemory_Title"],
                                      Type = NotificationType.Reboot
                                  };
            var powerManagementCommand = new PowerManagementCommand
                                         {
                                             Model = new PowerManagementModel
                                                     {
                                                         ShutDown =
                                                             ShutDown.RebootAfterLowMemoryCritical
                                                     },
                                             Notification = notificationMsg
                                         };
            // The agent's executor gets both the shutdown model and the notification, and acts on
            // them; this handler sends the command and does not check its response.
            AgentService.ExecuteCommand(powerManagementCommand);
        }

        /// <summary>
        /// Builds the state model that most actions return: it reads the filter info, sets the
        /// current and next session states, the "FBWF" type and OtherWFActivated, and then runs
        /// GetFbwfInfo on the result.
        /// </summary>
        private IModel InitWriteFilter()
        {
            Logger.GetLogger(this).Debug("Begin InitWriteFilter");
            var result = GetWriteFilterInfo() as WriteFilterFBWFModel;
            if (result != null)
            {
                result.CurrentState = IsEnable(false);
                result.NextState = IsEnable(true);
                result.Type = "FBWF";  
                // Only this path fills OtherWFActivated; models built by GetWriteFilterInfo alone
                // leave it unset.
                result.OtherWFActivated = OtherWriteFilterActivated("FBWF");
                GetFbwfInfo(result);
            }
            Logger.GetLogger(this).Debug("End InitWriteFilter");
            return result;
        }

        /// <summary>
        /// Adds exclusions, cached files, alert settings and memory usage only when the filter is
        /// on now or scheduled for the next session, so a disabled filter's model keeps these
        /// fields at their defaults.
        /// </summary>
        private void GetFbwfInfo(WriteFilterFBWFModel model)
        {
            if (model != null)
            {
                if (model.CurrentState || model.NextState)
                {
                    Logger.GetLogger(this).Debug("Get more data for fbwf");
                    model.FileExclusions = GetFileExclusions();
                    model.CacheFileList = GetCacheFileList();
                    var lowMemoryWarning = AgentService.AgentConfiguration.FbwfLowMemoryWarning;
                    var lowMemoryCritical = AgentService.AgentConfiguration.FbwfLowMemoryCritical;
                    var timeBeforeReboot = AgentService.AgentConfiguration.FbwfTimeBeforeReboot;
                    // Configuration values are stored as strings; empty ones leave the model's
                    // existing values, and non-numeric ones make Convert.ToInt32 throw.
                    if (!string.IsNullOrEmpty(lowMemoryWarning))
                    {
                        model.LowMemoryWarning = Convert.ToInt32(lowMemoryWarning);
                    }
                    if (!string.IsNullOrEmpty(lowMemoryCritical))
                    {
                        model.LowMemoryCritical = Convert.ToInt32(lowMemoryCritical);
                    }
                    if (!string.IsNullOrEmpty(timeBeforeReboot))
                    {
                        model.TimeBeforeReboot = Convert.ToInt32(timeBeforeReboot);
                    }
                    var memoryUsage = fbwfConnector.GetMemoryUsage();
                    // Both values come from the same GetMemoryUsage call and are cast to long from
                    // the connector's types; CacheSize is the file data now cached and
                    // CacheSizeTotal the current threshold, both in bytes.
                    model.CacheSize = (long)memoryUsage.FileData;
                    model.CacheSizeTotal = (long)memoryUsage.CurrentCacheThreshold;
                    Logger.GetLogger(this).Debug("current cache used by FBWF: {0} bytes", model.CacheSize);
                }
            }
        }

        /// <summary>
        /// Reads the exclusion lists for drive c: only, with true selecting the current session and
        /// false the next session.
        /// </summary>
        private WriteFilterExclusions GetFileExclusions()
        {
            Logger.GetLogger(this).Debug("Begin GetFileExclusions");
            var lstExclusions = new WriteFilterExclusions();
            try
            {
                var lstCurrentSession = fbwfConnector.GetExclusionList("c:", true);
                foreach (var exclusion in lstCurrentSession)
                    lstExclusions.CurrentSession.Add(exclusion.FullName);

                var lstNextSession = fbwfConnector.GetExclusionList("c:", false);
                foreach (var exclusion in lstNextSession)
                    lstExclusions.NextSession.Add(exclusion.FullName);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the caller may get empty or partly filled
                // lists, for example current-session entries with an empty next-session list if
                // the second query fails.
                Logger.GetLogger(this).Error(e);
            }
            Logger.GetLogger(this).Debug("End GetExclusionList");
            return lstExclusions;
        }

        /// <summary>
        /// Lists the full names of the files the connector reports as cached for drive c:,
        /// returning whatever was gathered before any error.
        /// </summary>
        private List<string> GetCacheFileList()
        {
            Logger.GetLogger(this).Debug("Begin GetCacheFileList");
            var lstCache = new List<string>();
            try
            {
                var cacheList = fbwfConnector.GetFilesCache("c:");
                foreach (var cacheDir in cacheList)
                    lstCache.Add(cacheDir.FullName);
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error("Error during GetCacheFileList");
                Logger.GetLogger(this).Error(e);
            }
            Logger.GetLogger(this).Debug("End GetCacheFileList");
            return lstCache;
        }

        /// <summary>
        /// Both session states are queried on every call, even though only the one chosen by
        /// onNextSession is returned.
        /// </summary>
        private bool IsEnable(bool onNextSession)
        {
            Logger.GetLogger(this).Debug("Begin IsEnable");
            var result = false;
            var isEnabledOnCurrentSession = fbwfConnector.IsFilterCurrentSessionEnabled();
            var isEnableNextSession = fbwfConnector.IsFilterNextSessionEnabled();
            if (onNextSession)
                result = isEnableNextSession;
            else
                result = isEnabledOnCurrentSession;
            Logger.GetLogger(this).Debug("End IsEnable");
            return result;
        }

        /// <summary>
        /// Public entry used without a command. When FBWF is available it returns the states, a
        /// fixed Priority of 9 and the extra data from GetFbwfInfo; otherwise it returns only the
        /// type and Installed set to false.
        /// </summary>
        public IModel GetWriteFilterInfo()
        {
            Logger.GetLogger(this).Debug("Begin GetWriteFilterInfo");
            IModel result;
            if (_isAvailable)
            {
                result = new WriteFilterFBWFModel
                             {
                                 Type = "FBWF",
                                 Priority = 9,
                                 CurrentState = IsEnable(false),
                                 NextState = IsEnable(true),
                                 Installed = true                                 
                             };
                GetFbwfInfo(result as WriteFilterFBWFModel);
            }
            else
            {
                result = new WriteFilterFBWFModel
                             {
                                 Type = "FBWF",
                                 Installed = false,
                             };
            }
            Logger.GetLogger(this).Debug("End GetWriteFilterInfo");
            return result;
        }

        /// <summary>
        /// Hands Utils.SaveWriteFilterState a command whose action is EnableWriteFilter, together
        /// with the agent's ParamPath; it does not read the filter's actual state.
        /// </summary>
        public void SaveWriteFilterState()
        {
            Logger.GetLogger(this).Debug("Begin SaveWriteFilterState");
            var model = new WriteFilterFBWFCommand()
            {
                Model = new WriteFilterFBWFModel()
                            {
                                ActionExtended = WriteFilterFBWFActions.EnableWriteFilter
                            }
            };
            Utils.SaveWriteFilterState(model, AgentService.AgentConfiguration.ParamPath);
            Logger.GetLogger(this).Debug("End SaveWriteFilterState");
        }

        /// <summary>
        /// Success returns a model with only NextState set to false, since the change applies from
        /// the next session; any exception maps to 14688265.
        /// </summary>
        public IModel DisableWriteFilter()
        {
            Logger.GetLogger(this).Debug("Begin DisableWriteFilter");
            IModel result;
            try
            {
                fbwfConnector.DisableFilter();
                result = new WriteFilterFBWFModel { NextState = false };
            }
            catch (Exception)
            {
                result = new ModelError
                             {
                                 MessageNumber = 14688265,
                                 Message = "Error during disable FBWF"
                             };
            }
            Logger.GetLogger(this).Debug("End DisableWriteFilter");
            return result;
        }

        /// <summary>
        /// The requested size is cast to uint and passed as-is to the connector as the cache
        /// threshold; any exception, including one from a null model, maps to 14688266.
        /// </summary>
        private IModel SetCacheSize(WriteFilterFBWFCommand command)
        {
            Logger.GetLogger(this).Debug("Begin SetCacheSize");
            IModel result;
            try
            {
                fbwfConnector.SetCacheThreshold((uint)(command.Model.SetCacheSize));
                result = InitWriteFilter();
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error(e);
                result = new ModelError
                             {
                                 MessageNumber = 14688266,
                                 Message = "Error during Setting Cache Size FBWF"
                             };
            }
            Logger.GetLogger(this).Debug("End SetCacheSize");
            return result;
        }

        /// <summary>
        /// Startup hook that re-arms the memory alerts from the saved agent configuration.
        /// </summary>
        public void WriteFilterStartupCommand()
        {
            SubscribeEventMemory();
        }

        private void SubscribeEventMemory()
        {
            Logger.GetLogger(this).Debug("Begin subscribe to event");
            var timeBeforeReboot = AgentService.AgentConfiguration.FbwfTimeBeforeReboot;
            // Defaults used when configuration is empty: 120 seconds before reboot and 100 for
            // each percentage.
            var timeBeforeRebootInSecond = 120;
            if (!string.IsNullOrEmpty(timeBeforeReboot))
            {
                timeBeforeRebootInSecond = Convert.ToInt32(timeBeforeReboot);
            }
            var lowMemoryCritical = AgentService.AgentConfiguration.FbwfLowMemoryCritical;
            // With the default of 100, ManageAlert computes threshold - threshold*100/100, so both
            // notification levels become 0.
            var thresholdCriticalCacheSize = 100;
            if (!string.IsNullOrEmpty(lowMemoryCritical))
            {
                thresholdCriticalCacheSize = Convert.ToInt32(lowMemoryCritical);
            }
            var lowMemoryWarning = AgentService.AgentConfiguration.FbwfLowMemoryWarning;
            var thresholdWarningCacheSize = 100;
            if (!string.IsNullOrEmpty(lowMemoryWarning))
            {
                thresholdWarningCacheSize = Convert.ToInt32(lowMemoryWarning);
            }
            var command = new WriteFilterFBWFCommand
                          {
                              Model = new WriteFilterFBWFModel
                                      {
                                          LowMemoryCritical = thresholdCriticalCacheSize,
                                          LowMemoryWarning = thresholdWarningCacheSize,
                                          TimeBeforeReboot = timeBeforeRebootInSecond
                                      }
                          };
            // Passing false keeps ManageAlert from writing the values it was just given back to
            // the configuration they were read from.
            ManageAlert(command, false);
            Logger.GetLogger(this).Debug("End subscribe to event");
        }

        /// <summary>
        /// Exposes this adapter's configuration as a list of commands; the list is empty when
        /// Utils.ProcessCommand returns null.
        /// </summary>
        public IList<ICommand<IModelCommand>> GetConfiguration()
        {
            var cmdList = new List<ICommand<IModelCommand>>();
            var cmd = Miletia.Common.Utils.Utils.ProcessCommand<WriteFilterFBWFCommand, WriteFilterFBWFModel>(this, null);
            if (cmd != null) cmdList.Add(cmd);
            return cmdList;
        }
    }
}
