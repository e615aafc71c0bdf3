/*
 * Maps write-filter commands onto a UWF connector and answers with a model of the filter's state.
 * Do accepts one command type, which it picks out by its type GUID; ManageUwf then dispatches on
 * the requested action. Most changes, when the connector reports no error, return a fresh state
 * built by InitWriteFilter, and that method also starts or stops a memory-check timer. While
 * enabled, the timer compares overlay consumption with configured percentages of the cache
 * threshold and raises a notice or a reboot request. Alert percentages and the reboot delay live
 * in the agent configuration: ManageAlert writes them, and the timer check and GetUWFInfo read
 * them.
 */
using Microsoft.Win32;
using Miletia.Common.Agent;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Common.Commands.Notification;
using Miletia.Common.Commands.WriteFilter;
using Miletia.Common.Command;
using Miletia.Common.Logging;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.WriteFilter;
using Miletia.Common.Models;
using Miletia.Common.Notification;
using Miletia.Common.Utils;
using Miletia.Common.Windows;
using Miletia.Common.Plugin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Timers;
using System.Runtime.InteropServices;
using Miletia.Common.Adapter;
using Miletia.Common.Commands;
using Miletia.Adapter.Common.Adapters;

namespace Miletia.Adapter.Windows.WriteFilter
{
    /// <summary>
    /// This class is accessible through the package pluginPackage and contains the adapter to control the writeFilter embedded by Microsoft
    /// </summary>
    [Guid("8897D9E1-CD5F-43DF-AAB1-F8103690080A")]
    [Miletia.Common.Utils.CompatiblePlatforms(new PlatformID[] { PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows })]
    public class WriteFilterUwfAdapter : IAdapterWriteFilter, IAdapterConfiguration
    {
        // Built in the constructor as a UwfManager over the agent service; every query and change
        // to the filter goes through it.
        private readonly IUwfConnector uwfConnector = null;

        // Created in the constructor and left disabled, because a System.Timers.Timer does not
        // start until it is enabled; only InitWriteFilter switches it on or off.
        private System.Timers.Timer CacheChecker;

        public IExecutor AgentService { get; private set; }

        // Field initializers run before the constructor body, so availability is read once per
        // instance and never refreshed; ManageUwf and GetWriteFilterInfo both gate on it.
        readonly bool _isAvailable = UtilsWin.GetWriteFiltersAvailability().UwfIsAvailable;

        public WriteFilterUwfAdapter(IExecutor agentService)
        {
            AgentService = agentService;
            uwfConnector = new UwfManager(agentService);
            // The first interval is 60000 ms, one minute; CheckCacheForWarningAlert later changes
            // it to follow the alert level.
            SetCheckCacheEvents(60000);
        }

        /// <summary>
        /// Setup the events to monitor LowMemory
        /// </summary>
        /// <param name="frequency"></param>
        private void SetCheckCacheEvents(int frequency)
        {
            // The handler is attached once here; enabling and disabling the timer never adds or
            // removes it.
            CacheChecker = new System.Timers.Timer(frequency);
            CacheChecker.Elapsed += CheckCacheForWarningAlert;
        }

        #region Do methods

        // Returns the value captured at construction rather than asking the system again.
        public bool IsAvailable()
        {
            return _isAvailable;
        }

        // Only a command whose runtime type carries the expected GUID is handled; any other type
        // gets error 0xDF0001 and a null command gets 0xDF0002, so no input makes this method
        // throw before dispatch.
        public IModel Do(ICommand<IModelCommand> command)
        {
            IModel res;
            if (command != null)
            {
                // Type.GUID comes from the Guid attribute on the command class, and Guid.ToString
                // gives lower-case hex, so ToUpper is needed to match the upper-case literal.
                if (command.GetType().GUID.ToString().ToUpper() == "A9F74835-46FF-4C21-AE71-8D233C72D93B")
                {
                    res = ManageUwf(command as WriteFilterUWFCommand);
                }
                else
                {
                    Logger.GetLogger(this).Error("The command passed in parameters is not supported by WriteFilterUWFAdapter");
                    res = new ModelError()
                    {
                        MessageNumber = 0xDF0001,
                        Message = "The command passed in parameters is not supported by WriteFilterUWFAdapter"
                    };
                }
            }
            else
            {
                Logger.GetLogger(this).Error("The command passed in parameters is null");
                res = new ModelError()
                    {
                        MessageNumber = 0xDF0002,
                        Message = "The command passed in parameters is null"
                    };
            }

            return res;
        }

        private IModel ManageUwf(WriteFilterUWFCommand command)
        {
            Logger.GetLogger(this).Info("Manage UWF");
            IModel res = null;
            // When UWF is missing, every action, including a plain state query, ends in error
            // 0xDF0003.
            if (_isAvailable)
            {
                Logger.GetLogger().Info("Write Filter Available !");
                var model = command.Model;
                Logger.GetLogger().Debug(string.Format("WriteFilterUWFModel is null : {0}", model == null));
                if (model != null)
                {
                    Logger.GetLogger().Info(string.Format("WriteFilterUWFModel action : {0}", model.ActionExtended.ToString()));
                    // An action not listed below falls to the default case and leaves res null,
                    // which Do returns unchanged.
                    switch (model.ActionExtended)
                    {
                        case WriteFilterUWFActions.WFOn:
                            res = EnableWriteFilter();
                            break;
                        case WriteFilterUWFActions.SetType:
                            res = SetType(command);
                            break;
                        case WriteFilterUWFActions.WFOff:
                            res = DisableWriteFilter();
                            break;
                        case WriteFilterUWFActions.ReplaceExclusions:
                            res = ReplaceExclusions(command);
                            break;
                        case WriteFilterUWFActions.AddExclusion:
                        case WriteFilterUWFActions.RemoveExclusion:
                            res = ManageExclusion(command);
                            break;
                        case WriteFilterUWFActions.AddExclusionReg:
                        case WriteFilterUWFActions.RemoveExclusionReg:
                            res = ManageExclusionReg(command);
                            break;
                        case WriteFilterUWFActions.GetState:
                            // The flag is inverted: a request with CurrentState false asks about
                            // the next session, and one with CurrentState true asks about the
                            // running session. The incoming model is returned unchanged only when
                            // that answer is true; otherwise the result is null.
                            if (IsEnable(!model.CurrentState))
                                res = model;
                            break;
                        case WriteFilterUWFActions.CacheManagment:
                            res = ManageCache(command);
                            break;
                        case WriteFilterUWFActions.Alert:
                            res = ManageAlert(command);
                            break;
                        case WriteFilterUWFActions.SetCacheSize:
                            res = SetCacheSize(command);
                            break;
                        case WriteFilterUWFActions.EnableHorm:
                            res = ActivateHorm();
                            break;
                        case WriteFilterUWFActions.DisableHorm:
                            res = DeactivateHorm();
                            break;
                        case WriteFilterUWFActions.GetInfo:
                            // Builds a fresh model without touching the timer; the request's
                            // GetCacheFilesList decides whether the cached file list is read.
                            res = MonitorWriteFilter(model.GetCacheFilesList);
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    // A command without a model works as a full state query, and through
                    // InitWriteFilter it also starts or stops the memory timer.
                    res = InitWriteFilter();
                }
            }
            else
            {
                res = new ModelError()
                {
                    MessageNumber = 0xDF0003,
                    Message = "The UWF write filter is not installed, impossible to do an action on it"
                };
            }


            return res;
        }

        #endregion

        #region CheckMemory

        /// <summary>
        /// Start monitoring Low Memory threshold events
        /// </summary>
        void StartMonitoringCacheEvent()
        {
            // Only Enabled changes; the interval left by the last check stays, so after an alert
            // the next tick can still be 25 minutes away.
            CacheChecker.Enabled = true;
        }
        /// <summary>
        /// Stop monitoring Low Memory threshold events
        /// </summary>
        void EndMonitoringCacheEvent()
        {
            CacheChecker.Enabled = false;
        }

        /// <summary>
        /// Check if the cache is close to be overflow and give a message to inform
        /// cache taken value
        /// </summary> 
        void CheckCacheForWarningAlert(object source, ElapsedEventArgs e)
        {
            // Runs on each timer tick. The percentages come from configuration; if either one
            // fails to parse, both fall back to 85 and 95, so a valid warning value is dropped
            // when the critical value is invalid.
            Logger.GetLogger(source).Debug("Check Uwf cache properties");
            int confWarning;
            bool warning = int.TryParse(AgentService.AgentConfiguration.UwfLowMemoryWarning, out confWarning);
            int confCritical;
            bool critical = int.TryParse(AgentService.AgentConfiguration.UwfLowMemoryCritical, out confCritical);
            if (!warning || !critical)
            {
                confWarning = 85;
                confCritical = 95;
            }
            int current = uwfConnector.GetOverlayConsumption();

            int cacheThreshold = uwfConnector.GetCacheThreshold();

            // Integer division truncates. With a cache threshold of 1024, 1024*85/100 = 870 and
            // 1024*95/100 = 972, so a consumption of 900 gives a warning and 980 gives a critical
            // alert. Both values are in the connector's unit, the one GetUWFInfo multiplies by
            // 1024*1024.
            int warningPercent = cacheThreshold * confWarning / 100;

            int criticalPercent = cacheThreshold * confCritical / 100;

            // The critical test comes first, so a value above both limits raises only the critical
            // alert.
            if (current >= criticalPercent)
            {
                MemoryAlertCritical();
                // After either alert the next check waits 25 minutes (1,500,000 ms), so the same
                // alert does not repeat every minute; once consumption falls below the warning
                // limit, the one-minute interval returns.
                CacheChecker.Interval = 25 * 60000;
            }
            else if (current >= warningPercent)
            {
                MemoryAlertWarning();
                CacheChecker.Interval = 25 * 60000;
            }
            else
                CacheChecker.Interval = 60000;
        }

        #endregion

        #region Horm

        /// <summary>
        /// Disables HORM using the uwfConnector.
        /// Returns the updated WFmodel using InitWriteFilter().
        /// </summary>
        /// <returns></returns>
        private IModel DeactivateHorm()
        {
            Logger.GetLogger(this).Debug("Begin Deactivate HORM mode");
            IModel res;
            try
            {
                // A connector error is passed back unchanged; only on success is the whole state
                // read again, so the caller sees the model after the change.
                IModel connectorResult = uwfConnector.DisableHorm().ResponseValue;
                if (!(connectorResult is IModelError))
                {
                    res = InitWriteFilter();
                }
                else
                {
                    res = connectorResult;
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a generic error with this method's own message number, and
                // the exception itself is only logged.
                Logger.GetLogger(this).Error(ex);
                res = new ModelError()
                {
                    MessageNumber = 0xDF000A,
                    Message = "Error during executing command"
                };
            }
            Logger.GetLogger(this).Debug("End EnableFilter");
            return res;
        }

        /// <summary>
        /// Enables HORM using the uwfConnector.
        /// Returns the updated WFmodel using InitWriteFilter().
        /// </summary>
        /// <returns></returns>
        private IModel ActivateHorm()
        {
            Logger.GetLogger(this).Debug("Begin Activate HORM mode");
            IModel res;
            try
            {
                // Same pattern as deactivation: connector errors pass through, success returns the
                // refreshed state, and exceptions map to 0xDF000B.
                IModel connectorResult = uwfConnector.EnableHorm().ResponseValue;
                if (!(connectorResult is IModelError))
                {
                    res = InitWriteFilter();
                }
                else
                {
                    res = connectorResult;
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
                res = new ModelError()
                {
                    MessageNumber = 0xDF000B,
                    Message = "Error during executing command"
                };
            }
            Logger.GetLogger(this).Debug("End EnableFilter");
            return res;
        }

        #endregion

        #region WriteFilter Action

        /// <summary>
        /// Set the type of overlay 
        /// </summary>
        /// <param name="command">WriteFilterUWFCommand with the WriteFilerUWFModel containing the overlay type.</param>
        /// <returns>The result of the action performed</returns>
        private IModel SetType(WriteFilterUWFCommand command)
        {
            Logger.GetLogger(this).Debug("Begin UWF SetType");
            IModel res = null;
            var model = command.Model;
            if (model != null)
            {
                // Nothing here catches exceptions, so a connector failure leaves through Do to its
                // caller. On success, the connector's reply is replaced by the refreshed state.
                res = uwfConnector.SetOverlayType(model.OverlayType).ResponseValue;
                if (!(res is IModelError))
                {
                    res = InitWriteFilter();
                }
            }
            else
            {
                Logger.GetLogger(this).Error("Model of WriteFilterUWFCommand is null");
                res = new ModelError()
                {
                    MessageNumber = 0xDF0005,
                    Message = "Model of WriteFilterUWFCommand is null"
                };
            }
            Logger.GetLogger(this).Debug("End ManageExclusion");
            return res;
        }

        public IModel EnableWriteFilter()
        {
            Logger.GetLogger(this).Debug("Begin EnableFilter");
            IModel res;
            try
            {
                // This method is public and does not check _isAvailable; only the route through
                // ManageUwf applies that check. Errors pass through, success is refreshed, and
                // exceptions become 0xDF0004.
                IModel connectorResult = uwfConnector.EnableFilter().ResponseValue;
                if (!(connectorResult is IModelError))
                {
                    res = InitWriteFilter();
                }
                else
                {
                    res = connectorResult;
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
                res = new ModelError()
                {
                    MessageNumber = 0xDF0004,
                    Message = "Error during executing command"
                };
            }
            Logger.GetLogger(this).Debug("End EnableFilter");
            return res;
        }

        private IModel ReplaceExclusions(WriteFilterUWFCommand command)
        {
            Logger.GetLogger(this).Debug("Begin ReplaceExclusions");
            IModel res = null;
            var model = command.Model;
            if (model != null)
            {
                // Every exclusion of the next session is removed first, then the requested
                // next-session list is added, so the result is exactly the new list. Failures of
                // single calls are not checked, and a null from GetFileExclusions would throw
                // here.
                foreach (string file in GetFileExclusions().NextSession)
                {
                    uwfConnector.RemoveExclusion(file);
                }

                // model.FileExclusions and its NextSession list must not be null, or an exception
                // leaves this method with nothing to catch it.
                foreach (string item in model.FileExclusions.NextSession)
                {
                    uwfConnector.AddExclusion(item);
                }
                // The refreshed state is returned whatever the individual add and remove calls
                // reported.
                res = InitWriteFilter();
            }
            else
            {
                Logger.GetLogger(this).Error("Model of WriteFilterUWFCommand is null");
                res = new ModelError()
                {
                    MessageNumber = 0xDF0005,
                    Message = "Model of WriteFilterUWFCommand is null"
                };
            }
            Logger.GetLogger(this).Debug("End ReplaceExclusions");
            return res;
        }

        private IModel ManageExclusion(WriteFilterUWFCommand command)
        {
            Logger.GetLogger(this).Debug("Begin ManageExclusion");
            IModel res = null;
            if (command.Model != null)
            {
                var model = command.Model;
                // A null or empty Path skips both the connector call and the refresh, so the
                // method returns null rather than an error model.
                if (!string.IsNullOrEmpty(model.Path))
                {
                    // ManageUwf sends only AddExclusion and RemoveExclusion here, so one branch
                    // always matches once a path is set.
                    switch (model.ActionExtended)
                    {
                        case WriteFilterUWFActions.AddExclusion:
                            res = uwfConnector.AddExclusion(model.Path).ResponseValue;
                            break;
                        case WriteFilterUWFActions.RemoveExclusion:
                            res = uwfConnector.RemoveExclusion(model.Path).ResponseValue;
                            break;
                    }
                    // A connector error is returned as it is; any other reply is replaced by the
                    // full refreshed state.
                    if (!(res is IModelError))
                    {
                        res = InitWriteFilter();
                    }
                }
            }
            else
            {
                Logger.GetLogger(this).Error("Model of WriteFilterUWFCommand is null");
                res = new ModelError()
                {
                    MessageNumber = 0xDF0005,
                    Message = "Model of WriteFilterUWFCommand is null"
                };
            }
            Logger.GetLogger(this).Debug("End ManageExclusion");
            return res;
        }

        /// <summary>
        /// Add or remove registry exclusion from UWF 
        /// </summary>
        /// <param name="command">WriteFilterUWFCommand object with the WriteFilerUWFModel containing the exclusion path and the action.</param>
        /// <returns>The result of the action performed</returns>
        private IModel ManageExclusionReg(WriteFilterUWFCommand command)
        {
            Logger.GetLogger(this).Debug("Begin ManageExclusionReg");
            IModel res = null;
            if (command.Model != null)
            {
                var model = command.Model;
                // Same rule as for file exclusions: with no path, no registry exclusion changes
                // and the result is null.
                if (!string.IsNullOrEmpty(model.Path))
                {
                    // ManageUwf sends only the two registry actions here, so one of these branches
                    // runs whenever the path is set.
                    switch (model.ActionExtended)
                    {
                        case WriteFilterUWFActions.RemoveExclusionReg:
                            res = uwfConnector.RemoveRegistryExclusion(model.Path).ResponseValue;
                            break;
                        case WriteFilterUWFActions.AddExclusionReg:
                            res = uwfConnector.AddRegistryExclusion(model.Path).ResponseValue;
                            break;
                    }
                    if (!(res is IModelError))
                    {
                        res = InitWriteFilter();
                    }
                }
            }
            else
            {
                Logger.GetLogger(this).Error("Model of WriteFilterUWFCommand is null");
                res = new ModelError()
                {
                    MessageNumber = 0xDF0005,
                    Message = "Model of WriteFilterUWFCommand is null"
                };
            }
            Logger.GetLogger(this).Debug("End ManageExclusionReg");
            return res;
        }

        /// <summary>
        /// Manage cached files
        /// </summary>
        /// <param name="command">WriteFilterUWFCommand object with the WriteFilerUWFModel containing the cached file and the action.</param>
        /// <returns>The result of the action performed</returns>
        private IModel ManageCache(WriteFilterUWFCommand command)
        {
            Logger.GetLogger(this).Debug("Begin ManageCache");
            IModel res = null;
            var model = command.Model;
            if (model != null)
            {
                // Each entry may hold several comma-separated paths: an entry "a,b" commits a and
                // then b. CacheFileList must not be null, and nothing here catches exceptions.
                // With an empty list the result stays null.
                foreach (var paths in model.CacheFileList)
                {
                    var separatedPaths = paths.Split(',');
                    foreach (var path in separatedPaths)
                    {
                        // This check holds on the only route into this method, because ManageUwf
                        // calls it only for CacheManagment.
                        if (model.ActionExtended == WriteFilterUWFActions.CacheManagment)
                        {
                            var commitResult = uwfConnector.CommitFile(path).ResponseValue;
                            // The first error is kept; later paths are still committed.
                            res = res is IModelError ? res : (commitResult is IModelError ? commitResult : model);
                        }
                    }
                }
            }
            else
            {
                Logger.GetLogger(this).Error("Model of WriteFilterUWFCommand is null");
                res = new ModelError()
                {
                    MessageNumber = 0xDF0005,
                    Message = "Model of WriteFilterUWFCommand is null"
                };
            }
            Logger.GetLogger(this).Debug("End ManageCache");
            return res;
        }

        /// <summary>
        /// Export alert config
        /// </summary>
        /// <param name="command">WriteFilterUWFCommand object with the WriteFilerUWFModel containing the alert values and the action.</param>
        /// <returns>The result of the action performed</returns>
        private IModel ManageAlert(WriteFilterUWFCommand command)
        {
            Logger.GetLogger(this).Debug("Begin ManageAlert");
            IModel res = null;
            var model = command.Model;
            try
            {
                if (model != null)
                {
                    // The request's percentages become absolute sizes in the threshold's unit,
                    // computed in long. With a threshold of 2048, critical 95 gives 194560/100 =
                    // 1945 and warning 85 gives 174080/100 = 1740.
                    long cachesize = uwfConnector.GetCacheThreshold();
                    Logger.GetLogger(this).Debug("CACHE CAPACITY : " + cachesize);

                    long lowCriticalMemSize = cachesize * model.LowMemoryCritical / 100;
                    long lowWarningMemSize = cachesize * model.LowMemoryWarning / 100;

                    Logger.GetLogger(this).Debug("CACHE sizeCritical : " + lowCriticalMemSize);
                    Logger.GetLogger(this).Debug("CACHE sizeWarning : " + lowWarningMemSize);

                    var resultLowCritical = uwfConnector.SetCriticalThreshold(lowCriticalMemSize).ResponseValue;
                    var resultLowWarning = uwfConnector.SetWarningThreshold(lowWarningMemSize).ResponseValue;

                    // If both calls fail, the critical error is the one returned. The percentages
                    // are saved to configuration in either case, so the timer check uses them even
                    // when the connector rejected the thresholds.
                    if (resultLowCritical is IModelError)
                        res = resultLowCritical;
                    else if (resultLowWarning is IModelError)
                        res = resultLowWarning;

                    Logger.GetLogger(this).Debug("Save info alert into config file");
                    AgentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.UwfLowMemoryWarning, model.LowMemoryWarning.ToString());
                    AgentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.UwfLowMemoryCritical, model.LowMemoryCritical.ToString());
                    AgentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.UwfTimeBeforeReboot, model.TimeBeforeReboot.ToString());
                }
                // A null model, or success on both thresholds, returns the refreshed state; a
                // threshold error is returned instead of that state.
                if (res == null)
                    res = InitWriteFilter();
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
                res = new ModelError()
                {
                    MessageNumber = 0xDF0006,
                    Message = "Error during alert management"
                };
            }
            Logger.GetLogger(this).Debug("End ManageAlert");
            return res;
        }

        /// <summary>
        /// Monitor and return the UWF model
        /// </summary>
        /// <returns>a WriteFilterUWFModel populated with properties monitored</returns>
        private WriteFilterUWFModel MonitorWriteFilter(bool getCacheFilesList = false)
        {
            Logger.GetLogger(this).Debug("Begin MonitorWriteFilter");

            // GetCacheFilesList must be set before GetUWFInfo runs, because that method reads it
            // to decide whether to fetch the cached file list.
            var uwfModel = GetAvailableUnifiedWriteFilter();
            uwfModel.GetCacheFilesList = getCacheFilesList;

            GetUWFInfo(uwfModel);

            Logger.GetLogger(this).Debug("End MonitorWriteFilter");
            return uwfModel;
        }

        /// <summary>
        /// Disable UWF write filter
        /// </summary>
        public IModel DisableWriteFilter()
        {
            Logger.GetLogger(this).Debug("Begin DisableWriteFilter");
            IModel res;
            try
            {
                // An exception here is not logged; it only becomes error 0xDF0007.
                IModel connectorResult = uwfConnector.DisableFilter().ResponseValue;
                if (!(connectorResult is IModelError))
                {
                    res = InitWriteFilter();
                }
                else
                {
                    res = connectorResult;
                }
            }
            catch (Exception)
            {
                res = new ModelError()
                {
                    MessageNumber = 0xDF0007,
                    Message = "Error during disable UWF"
                };
            }
            Logger.GetLogger(this).Debug("End DisableWriteFilter");
            return res;

        }

        /// <summary>
        /// Set cache size of UWF
        /// </summary>
        /// <param name="command">command whose model holds the size of cache</param>
        private IModel SetCacheSize(WriteFilterUWFCommand command)
        {
            Logger.GetLogger(this).Debug("Begin SetCacheSize");
            IModel res;
            try
            {
                // The cache size can change only while the filter is off in the running session.
                // Otherwise guard error 0xDF0008 is returned, and because it is an IModelError the
                // refresh below is skipped.
                if (!uwfConnector.IsFilterCurrentSessionEnabled())
                {
                    // A null command.Model throws here and is caught as error 0xDF0009.
                    res = uwfConnector.SetCacheThreshold(command.Model.SetCacheSize).ResponseValue;
                }
                else
                {
                    res = new ModelError()
                    {
                        MessageNumber = 0xDF0008,
                        Message = "UWF must be disabled"
                    };
                }
                if (!(res is IModelError))
                {
                    res = InitWriteFilter();
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
                res = new ModelError()
                {
                    MessageNumber = 0xDF0009,
                    Message = "Error during Setting Cache Size UWF"
                };
            }
            Logger.GetLogger(this).Debug("End SetCacheSize");
            return res;
        }

        #endregion

        #region InitWriteFilter

        public void WriteFilterStartupCommand()
        {
            // Its only effect is to push the stored alert settings to the connector through
            // SubscribeEventMemory.
            SubscribeEventMemory();
        }

        /// <summary>
        /// Subscribe to event for monitoring memory threshold
        /// </summary>
        private void SubscribeEventMemory()
        {
            Logger.GetLogger(this).Debug("Begin subscribe to event");

            //Get correct values
            var timeBeforeReboot = AgentService.AgentConfiguration.UwfTimeBeforeReboot;
            // Empty settings fall back to 120 for the delay and 100 percent for both thresholds.
            // Convert.ToInt32 throws on non-numeric text, and nothing here catches it.
            int codedValueTimeBeforeReboot = 120;
            if (!string.IsNullOrEmpty(timeBeforeReboot))
                 codedValueTimeBeforeReboot = Convert.ToInt32(timeBeforeReboot);

            var criticalMemory = AgentService.AgentConfiguration.UwfLowMemoryCritical;
            int valueCriticalMemory = 100;
            if (!string.IsNullOrEmpty(criticalMemory))
                 valueCriticalMemory = Convert.ToInt32(criticalMemory);
           
            var warningMemory = AgentService.AgentConfiguration.UwfLowMemoryWarning;
            int valueWarningMemory = 100;
            if (!string.IsNullOrEmpty(warningMemory))
                 valueWarningMemory = Convert.ToInt32(warningMemory);

            // Create model
            var command = new WriteFilterUWFCommand()
            {
                Model = new WriteFilterUWFModel()
                {
                    LowMemoryCritical = valueCriticalMemory,
                    LowMemoryWarning = valueWarningMemory,
                    TimeBeforeReboot = codedValueTimeBeforeReboot,
                }
            };
            // ManageAlert sets the connector thresholds and writes all three values back to
            // configuration. With empty settings, the stored values become 100, 100 and 120, so
            // the timer check then parses 100 instead of using its 85/95 fallback. The returned
            // model is discarded.
            ManageAlert(command);


            Logger.GetLogger(this).Debug("End subscribe to event");
        }

        /// <summary>
        /// Init UWF model into the adapter
        /// </summary>
        private IModel InitWriteFilter()
        {
            Logger.GetLogger(this).Debug("Begin InitWriteFilter");
            // GetWriteFilterInfo returns a WriteFilterUWFModel on both of its branches and has
            // already filled it, so the states and details are queried a second time below.
            var uwfModel = GetWriteFilterInfo() as WriteFilterUWFModel;
            if (uwfModel != null)
            {
                // CurrentState must be set before GetUWFInfo, which reads it to decide whether to
                // fetch cache consumption.
                uwfModel.CurrentState = IsEnable(false);
                uwfModel.NextState = IsEnable(true);
                // The memory timer is switched only here, so it starts only when some action or
                // state query has refreshed the model while the filter is active.
                if (uwfModel.CurrentState)
                {
                    StartMonitoringCacheEvent();
                }
                else
                {
                    EndMonitoringCacheEvent();
                }

                uwfModel.Type = "UWF";
                uwfModel.OtherWFActivated = false;
                GetUWFInfo(uwfModel);
            }
            Logger.GetLogger(this).Debug("End InitWriteFilter");
            return uwfModel;
        }

        /// <summary>
        /// Get UWF informations 
        /// </summary>
        /// <param name="model">model to use for setting UWF informations</param>
        private void GetUWFInfo(WriteFilterUWFModel model)
        {
            if (model != null)
            {
                // Cache usage and the file list are read only while the filter is active in the
                // running session; otherwise those fields keep the values the model already had.
                if (model.CurrentState)
                {
                    // If the connector's list is an IList that is not a List<string>, the as-cast
                    // yields null.
                    model.CacheFileList = (model.GetCacheFilesList) ? GetCacheFileList() as System.Collections.Generic.List<string> : null;
                    // The 1024L operands widen the product to long: a value of 4096 becomes
                    // 4,294,967,296 bytes, which is beyond the int range.
                    model.CacheSize = uwfConnector.GetOverlayConsumption() * 1024L * 1024L;

                    Logger.GetLogger(this).Debug("current cache used by UWF: {0} bytes", model.CacheSize);
                }

                Logger.GetLogger(this).Debug("Get more data for UWF");
                // The two exclusion helpers log connector exceptions and return null, so these
                // fields can be null; the HORM and overlay queries have no such guard.
                model.FileExclusions = GetFileExclusions();
                model.RegistryExclusions = GetRegistryExclusions();
                model.HormEnabled = GetHormState();
                model.OverlayType = GetOverlayType();

                var warningMemory = AgentService.AgentConfiguration.UwfLowMemoryWarning;
                var criticalMemory = AgentService.AgentConfiguration.UwfLowMemoryCritical;
                var timeBeforeReboot = AgentService.AgentConfiguration.UwfTimeBeforeReboot;

                // Configured values overwrite whatever the model held; non-numeric text makes
                // Convert.ToInt32 throw.
                if (!string.IsNullOrEmpty(warningMemory))
                    model.LowMemoryWarning = Convert.ToInt32(warningMemory);
                if (!string.IsNullOrEmpty(criticalMemory))
                    model.LowMemoryCritical = Convert.ToInt32(criticalMemory);
                if (!string.IsNullOrEmpty(timeBeforeReboot))
                    model.TimeBeforeReboot = Convert.ToInt32(timeBeforeReboot);

                // Read for every model, active or not, and scaled the same way as CacheSize.
                model.CacheSizeTotal = uwfConnector.GetCacheThreshold() * 1024L * 1024L;
            }
        }
        #endregion

        #region Horm

        /// <summary>
        /// Query the UWF state to get HORM mode if enabled
        /// </summary>
        /// <returns>True if HORM is enabled, false if not</returns>
        private bool GetHormState()
        {
            return uwfConnector.IsHormEnabled();
        }


        #endregion

        #region Overlay

        /// <summary>
        /// Query the UWF state to get overlay type
        /// </summary>
        /// <returns>The overlay type</returns>
        private UwfOverlayType GetOverlayType()
        {
            return uwfConnector.GetOverlayType();
        }

        #endregion

        #region Alert

        /// <summary>
        /// Export Memory warning alert
        /// </summary>
        void MemoryAlertWarning()
        {
            Logger.GetLogger(this).Debug("Event MemoryAlertWarning raised");

            var context = AgentService;

            var commandAlert = new NotificationCommand();
            // Shown for 60 seconds as an information notice; the format string puts a line break
            // between the localized level text and the warning text.
            commandAlert.Notification = new NotificationMessage()
            {
                DisplayTime = 1 * 60,
                Message = string.Format("{1}{0}{2}", System.Environment.NewLine, Localization.Instance["WriteFilter_Uwf_WarningAlertMemory_Level"], Localization.Instance["WriteFilter_Uwf_WarningAlertMemory_Warning"]),
                Title = Localization.Instance["WriteFilter_Uwf_WarningAlertMemory_Title"],
                Type = NotificationType.Information
            };

            context.ExecuteCommand(commandAlert);

        }

        /// <summary>
        /// Export Memory Critical alert
        /// </summary>
        void MemoryAlertCritical()
        {
            Logger.GetLogger(this).Debug("Event MemoryAlertCritical raised");
            var timeBeforeReboot = AgentService.AgentConfiguration.UwfTimeBeforeReboot;
            // The display time follows the configured reboot delay, or 120 when the setting is
            // empty.
            int codedValueTimeBeforeReboot = 120;
            if (!string.IsNullOrEmpty(timeBeforeReboot))
                 codedValueTimeBeforeReboot = Convert.ToInt32(timeBeforeReboot);

            var notification = new NotificationMessage()
            {
                DisplayTime = codedValueTimeBeforeReboot,
                Message = string.Format("{1}{0}{2}{0}{3}"
               , System.Environment.NewLine
               , Localization.Instance["WriteFilter_Uwf_AskRebootCriticalAlertMemory_Level"]
               , string.Format(Localization.Instance["WriteFilter_Uwf_AskRebootCriticalAlertMemory_Reboot"], timeBeforeReboot)
               , string.Format(Localization.Instance["WriteFilter_Uwf_AskRebootCriticalAlertMemory_Choice"], Localization.Instance["Common_Yes"], Localization.Instance["Common_No"])),
                Title = Localization.Instance["WriteFilter_Uwf_AskRebootCriticalAlertMemory_Title"],
                Type = NotificationType.Warning
            };

            // The notification is attached to a reboot command of kind RebootNoFastBoot, and both
            // are handed to the agent service together.
            var commandAlert = new PowerManagementCommand()
            {
                Model = new PowerManagementModel()
                {
                    ShutDown = ShutDown.RebootNoFastBoot,
                },
                Notification = notification
            };

            AgentService.ExecuteCommand(commandAlert);
        }

        #endregion

        #region FileExclusions

        /// <summary>
        /// Get recursive file exclusion
        /// </summary>
        /// <returns>a WriteFilterExclusions object</returns>
        private WriteFilterExclusions GetFileExclusions()
        {
            Logger.GetLogger(this).Debug("Begin GetFileExclusions");
            WriteFilterExclusions fileExclusions = null;
            try
            {
                // Only exclusions on the fixed volume "c:" are read; a connector exception is
                // logged and null is returned.
                fileExclusions = uwfConnector.GetFileExclusions("c:");
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
            }
            Logger.GetLogger(this).Debug("End GetExclusionList");
            return fileExclusions;
        }

        #endregion
        #region RegistryExclusions

        /// <summary>
        /// Get recursive registry exclusion
        /// </summary>
        /// <returns>a WriteFilterExclusions object</returns>
        private WriteFilterExclusions GetRegistryExclusions()
        {
            Logger.GetLogger(this).Debug("Begin GetRegistryExclusions");
            WriteFilterExclusions fileExclusions = null;
            try
            {
                // A connector exception is logged and null is returned, and GetUWFInfo stores that
                // null as it is.
                fileExclusions = uwfConnector.GetRegistryExclusions();
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
            }
            Logger.GetLogger(this).Debug("End GetRegistryExclusions");
            return fileExclusions;
        }

        #endregion

        #region CacheManagement

        /// <summary>
        /// Get the list of file located in the cache
        /// </summary>
        /// <returns>a list of file</returns>
        private IList<string> GetCacheFileList()
        {
            Logger.GetLogger(this).Debug("Begin GetCacheFileList");
            // Starting with an empty list means a connector exception yields an empty list rather
            // than null.
            IList<string> filesCache = new List<string>();
            try
            {
                filesCache = uwfConnector.GetFilesCache("c:");
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("Error during GetCacheFileList");
                Logger.GetLogger(this).Error(ex);
            }
            Logger.GetLogger(this).Debug("End GetCacheFileList");
            return filesCache;
        }

        #endregion

        /// <summary>
        /// Detect if uwf filter is enabled
        /// </summary>
        /// <param name="onNextSession">true if the status is enable on the next session</param>
        /// <returns>state of write filter</returns>
        private bool IsEnable(bool onNextSession)
        {
            Logger.GetLogger(this).Debug("Begin IsEnable");
            bool res = false;
            // true reads the setting for the next session, and false reads the running session.
            if (onNextSession)
                res = uwfConnector.IsFilterNextSessionEnabled();
            else
                res = uwfConnector.IsFilterCurrentSessionEnabled();

            Logger.GetLogger(this).Debug("End IsEnable");
            return res;
        }

        /// <summary>
        /// Get UWF write filter information
        /// </summary>
        /// <returns>IModel allocated by WriteFilterUWFModel which contains all the information</returns>
        private WriteFilterUWFModel GetAvailableUnifiedWriteFilter()
        {
            // Installed is set to true with no check, and both callers reach this only when
            // _isAvailable is true.
            return new WriteFilterUWFModel()
            {
                Type = "UWF",
                Priority = 9,
                CurrentState = IsEnable(false),
                NextState = IsEnable(true),
                Installed = true
            };
        }


        /// <summary>
        /// Get the available write filter model
        /// </summary>
        /// <returns>IModel allocated by WriteFilterUWFModel which contains all the information</returns>
        public IModel GetWriteFilterInfo()
        {
            Logger.GetLogger(this).Debug("Begin GetWriteFilterInfo");
            IModel res;
            // When UWF is unavailable, the result is a minimal model with Installed false, and the
            // connector is never called.
            if (_isAvailable)
            {
                res = GetAvailableUnifiedWriteFilter();
                GetUWFInfo(res as WriteFilterUWFModel);
            }
            else
            {
                res = new WriteFilterUWFModel()
                {
                    Type = "UWF",
                    Installed = false
                };
            }
            Logger.GetLogger(this).Debug("End GetWriteFilterInfo");
            return res;
        }

        #region CheckStatus

        /// <summary>
        /// Save the UWF enable command into the configuration file
        /// </summary>
        public void SaveWriteFilterState()
        {
            Logger.GetLogger(this).Debug("Begin SaveWriteFilterState");
            // The command is a WFOn request with no other fields set; it goes to
            // Utils.SaveWriteFilterState together with the agent's ParamPath.
            var commandUWF = new WriteFilterUWFCommand()
            {
                Model = new WriteFilterUWFModel()
                {
                    ActionExtended = WriteFilterUWFActions.WFOn,
                }
            };
            Utils.SaveWriteFilterState(commandUWF, AgentService.AgentConfiguration.ParamPath);
            Logger.GetLogger(this).Debug("End SaveWriteFilterState");
        }
        #endregion


        /// <summary>
        /// Get configuration adapter and configure the adapter
        /// </summary>
        /// <returns>the list of command to init the adapter</returns>
        public IList<ICommand<IModelCommand>> GetConfiguration()
        {
            IList<ICommand<IModelCommand>> listcommand = new List<ICommand<IModelCommand>>();

            // The list holds either no command or the one that Utils.ProcessCommand returns.
            WriteFilterUWFCommand commandAlert = Utils.ProcessCommand<WriteFilterUWFCommand, WriteFilterUWFModel>(this, null);
            if (commandAlert != null)
                listcommand.Add(commandAlert);

            return listcommand;
        }

    }
}
