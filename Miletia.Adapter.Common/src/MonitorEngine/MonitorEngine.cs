/*
 * Runs monitoring rules. Each enabled rule's condition triggers are resolved to MonitorTrigger
 * types, started, and wired so that every tick queues an ActionerThread for the rule on the
 * actionner queue attached to the pulse engine. One engine instance is shared through GetInstance,
 * and rules are keyed by Guid, so adding a rule again replaces it along with its triggers.
 * Separately, a static, lock-guarded dictionary keeps the latest MonitoringAlertResult per rule
 * Guid, independent of the engine instance.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.Utils;
using Miletia.Engine.Pulse;
using Miletia.Common.Monitoring.MonitorEvents;
using Miletia.Adapter.Common.Monitoring.Triggers;

namespace Miletia.Adapter.Common.MonitorEngine
{
    public class MonitorEngine
    {
        #region Properties

        /// <summary>
        /// Guards creation of the single instance in GetInstance.
        /// </summary>
        protected static readonly object lockInstance = new object();
        protected static MonitorEngine instance;
        protected readonly IExecutor agentService;
        /// <summary>
        /// Receives an ActionerThread for each trigger tick whose rule is still registered.
        /// </summary>
        private readonly ActionnerQueueObserver actionnerQueue;
        protected readonly IPulseEngine pulseEngine;
        /// <summary>
        /// Only HasRule takes this lock. The other rule and trigger methods here read and write
        /// MonitorRules and monitorTriggers without it.
        /// </summary>
        private static readonly object lockCollection = new object();

        /// <summary>
        /// Holds the started triggers of every rule; each trigger is tied to its rule through
        /// MonitorRuleGuid.
        /// </summary>
        private readonly IList<MonitorTrigger> monitorTriggers = new List<MonitorTrigger>();
        /// <summary>
        /// Registered rules by Guid. A trigger tick for a Guid not in here is ignored.
        /// </summary>
        private readonly Dictionary<Guid, MonitorRule> MonitorRules;

        /// <summary>
        /// The lock object on the trigger results dictionary
        /// </summary>
        private static readonly object TriggerResultsLocker = new object();

        /// <summary>
        /// The dictionary containing the results of the MonitorTriggers concatened with the MonitorRules
        /// </summary>
        private static readonly IDictionary<Guid, MonitoringAlertResult> TriggerResults = new Dictionary<Guid, MonitoringAlertResult>();

        #endregion

        #region Constructor

        /// <summary>
        /// The first call creates the engine under lockInstance. Later calls return that instance
        /// and ignore their arguments.
        /// </summary>
        public static MonitorEngine GetInstance(IExecutor service, IPulseEngine pulseEngine)
        {
            lock (lockInstance)
            {
                if (instance == null)
                {
                    instance = new MonitorEngine(service, pulseEngine);
                }
            }

            return instance;
        }

        /// <summary>
        /// The constructor is protected, so other code obtains the engine through GetInstance or
        /// through a subclass.
        /// </summary>
        protected MonitorEngine(IExecutor service, IPulseEngine pulseEngine)
        {
            agentService = service;
            MonitorRules = new Dictionary<Guid, MonitorRule>();
            // This virtual call runs during construction, so an override runs before any subclass
            // constructor body. agentService is assigned first because the base implementation
            // passes it to ActionnerQueueObserver.GetInstance.
            actionnerQueue = GetActionnerQueueObserver();
            this.pulseEngine = pulseEngine;
            // The queue is attached as an observer of the pulse engine, and a null pulseEngine
            // throws here.
            this.pulseEngine.Attach(actionnerQueue);
        }

        protected virtual ActionnerQueueObserver GetActionnerQueueObserver()
        {
            return ActionnerQueueObserver.GetInstance(agentService);
        }

        #endregion

        #region Initializers
        /// <summary>
        /// Initializes the specified monitor rules.
        /// </summary>
        /// <param name="monitorRules">The monitor rules.</param>
        public void Initialize(IList<MonitorRule> monitorRules)
        {
            Logger.GetLogger().Info("Initialize monitoring engine");
            // Initialization of files watchers/schedule
            if (monitorRules.Count > 0)
            {
                foreach (MonitorRule rule in monitorRules)
                {
                    // Disabled rules are skipped, and an exception from one rule is logged without
                    // stopping the others. The models that AddRule returns are not inspected here.
                    if (rule.Enable)
                    {
                        try
                        {
                            AddRule(rule);
                        }
                        catch (Exception ex)
                        {
                            Logger.GetLogger(this).Error(ex);
                        }
                    }
                }
            }
        }
        #endregion

        #region MonitorRules

        /// <summary>
        /// Adds a rule to the monitoring engine.
        /// </summary>
        /// <param name="monitorRule">The rule (type can be MonitorRule or MonitorIndicatorRule</param>
        /// <returns>A Model describing the success or the failure of the method</returns>
        public IModel AddRule(MonitorRule monitorRule)
        {
            // A disabled rule gets this empty ModelMonitoring back without being stored, and an
            // already stored copy with the same Guid is left as it is.
            IModel model = new ModelMonitoring();

            if (monitorRule.Enable)
            {
                // Re-adding a rule with a known Guid replaces the stored rule, and triggers
                // started for the earlier copy are stopped and removed first.
                if (MonitorRules.ContainsKey(monitorRule.Guid))
                {
                    RemoveRule(monitorRule);
                }

                // The rule is stored before its triggers are built and stays stored even if
                // building them fails below.
                MonitorRules.Add(monitorRule.Guid, monitorRule);

                foreach (ConditionTrigger trigger in monitorRule.ConditionTriggers)
                {
                    try
                    {
                        // A trigger naming both a plugin and a plugin action is routed to the
                        // "plugin.trigger" property, whatever property it had before.
                        if (!string.IsNullOrEmpty(trigger.PluginAction) &&
                            !string.IsNullOrEmpty(trigger.PluginName))
                        {
                            if (trigger.PluginName == "Wincor")
                            {
                                // Built before PropertyTrigger is overwritten, because it needs
                                // the original property. For property "x" and value "5",
                                // ParamsTrigger becomes "x|5".
                                trigger.ParamsTrigger = string.Format("{0}|{1}", trigger.PropertyTrigger,
                                    trigger.ValueTrigger);
                            }
                            trigger.PropertyTrigger = "plugin.trigger";
                        }

                        // This instance, built with a parameterless constructor, only supplies the
                        // trigger's concrete type and its EventTriggerType. The running trigger is
                        // created separately below.
                        trigger.Trigger = GetTriggerFromProperty<MonitorTrigger>(trigger.PropertyTrigger);

                        if (trigger.Trigger != null) // Found the trigger
                        {
                            object[] parameters = null;

                            // PoolEvent triggers also receive the pulse engine, while WatchEvent
                            // triggers get only the rule, the condition trigger and the agent
                            // service.
                            if (trigger.Trigger.EventTriggerType == typeof(PoolEvent))
                            {
                                parameters = new object[] {monitorRule, trigger, pulseEngine, agentService};

                            }
                            else if (trigger.Trigger.EventTriggerType == typeof(WatchEvent))
                            {
                                parameters = new object[] {monitorRule, trigger, agentService};
                            }

                            // Any other event type leaves parameters null, so no trigger is
                            // started for it and no error is reported.
                            if (parameters != null)
                            {
                                // The concrete type needs a public constructor matching the
                                // argument list for its event type. Otherwise CreateInstance
                                // throws and the error goes into the result.
                                var monitorTrigger =
                                    Activator.CreateInstance(trigger.Trigger.GetType(), parameters) as
                                        MonitorTrigger;

                                if (monitorTrigger != null)
                                {
                                    monitorTriggers.Add(monitorTrigger);
                                    // The trigger is started first and then subscribed; from then
                                    // on its ticks reach monitorTrigger_TriggerTick.
                                    monitorTriggers[monitorTriggers.Count - 1].StartTrigger();
                                    monitorTriggers[monitorTriggers.Count - 1].TriggerTick += monitorTrigger_TriggerTick;
                                }
                            }
                        }
                        else
                        {
                            Logger.GetLogger(this).Warn("Cannot find the type of the event trigger");
                            // Thrown to reach the catch below, which turns it into the ModelError
                            // for this rule.
                            throw new Exception("Cannot find the type of the event trigger");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger(this).Error(ex);
                        // Later errors are appended to the first message without a separator, so
                        // errors "A" then "B" give "An error occurred: AB".
                        if (model is ModelError)
                        {
                            model.MessageParams[0] += ex.Message;
                        }
                        else
                        {
                            model = new ModelError
                            {
                                MessageNumber = 106080,
                                Message = "Error while adding Monitoring Rule: ",
                                MessageParams = new[] {"An error occurred: " + ex.Message}
                            };
                        }
                    }
                }
                // On any error, every trigger started for this rule is unsubscribed, removed and
                // stopped, while the rule itself stays in MonitorRules.
                if (model is ModelError)
                {
                    // Triggers are collected first, because removing from monitorTriggers while a
                    // foreach enumerates it would throw InvalidOperationException.
                    var monitorTriggerRemoving = new List<MonitorTrigger>();

                    foreach (MonitorTrigger monitorTrigger in monitorTriggers)
                    {
                        if (monitorTrigger.MonitorRuleGuid == monitorRule.Guid)
                            monitorTriggerRemoving.Add(monitorTrigger);
                    }

                    foreach (MonitorTrigger monitorTrigger in monitorTriggerRemoving)
                    {
                        monitorTrigger.TriggerTick -= monitorTrigger_TriggerTick;
                        monitorTriggers.Remove(monitorTrigger);
                        monitorTrigger.StopTrigger();
                    }

                    monitorTriggerRemoving.Clear();
                }
            }
            return model;
        }

        /// <summary>
        /// Gets the trigger from property.
        /// </summary>
        /// <param name="property">The property.</param>
        /// <param name="triggerParameters">The trigger parameters.</param>
        protected T GetTriggerFromProperty<T>(string property, object[] triggerParameters = null) where T : class
        {
            // Searches every TriggerProperties object returned by GetObjectsExtends for the
            // property key and creates an instance of the mapped Type; the first instance that
            // casts to T wins. Returns null when no mapping yields one, which AddRule reports as
            // an error. A matching Type that cannot be built with the given arguments throws out
            // of this method.
            T result = null;

            var triggerPropertiesList = Miletia.Common.Utils.Utils.GetObjectsExtends<TriggerProperties>();
            Logger.GetLogger(this).Debug("Get trigger from property : {0}", property);
            foreach (TriggerProperties triggerProperties in triggerPropertiesList)
            {
                Logger.GetLogger(this).Debug("Serching property in {0}", triggerProperties.GetType());
                if (triggerProperties.ContainsKey(property))
                {
                    Type type = triggerProperties[property];
                    if (type != null)
                    {
                        // Object construction with dynamic parameters is needed in the particular case of the wincor. But if it's not a wincor we keep the constructor with no parameters
                        if (triggerParameters != null)
                        {
                            result = Activator.CreateInstance(type, triggerParameters) as T;
                        }
                        else
                        {
                            result = Activator.CreateInstance(type) as T;
                        }
                        if (result != null) break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The check is by Guid only, so a different MonitorRule object with the same Guid counts
        /// as present.
        /// </summary>
        public bool HasRule(MonitorRule monitorRule)
        {
            bool exists = false;

            lock (lockCollection)
            {
                exists = MonitorRules.ContainsKey(monitorRule.Guid);
            }

            return exists;
        }

        /// <summary>
        /// Returns a new list of the stored rules, so changing that list does not change the
        /// engine.
        /// </summary>
        public IList<MonitorRule> GetRules()
        {
            IList<MonitorRule> monitorRules = new List<MonitorRule>();

            if (MonitorRules != null)
            {
                monitorRules = new List<MonitorRule>(MonitorRules.Values);
            }

            return monitorRules;
        }

        /// <summary>
        /// Unsubscribes, removes and stops every trigger with the rule's Guid, then drops the rule.
        /// An unknown Guid changes nothing.
        /// </summary>
        public void RemoveRule(MonitorRule monitorRule)
        {
            Logger.GetLogger().Debug("RemoveRule");
            var monitorTriggerRemoving = new List<MonitorTrigger>();

            // Triggers are collected first, since removing inside this foreach would invalidate
            // the enumerator.
            foreach (MonitorTrigger monitorTrigger in monitorTriggers)
            {
                if (monitorTrigger.MonitorRuleGuid == monitorRule.Guid)
                    monitorTriggerRemoving.Add(monitorTrigger);
            }

            if (monitorTriggerRemoving.Count > 0)
            {
                foreach (MonitorTrigger monitorTrigger in monitorTriggerRemoving)
                {
                    monitorTrigger.TriggerTick -= monitorTrigger_TriggerTick;
                    monitorTriggers.Remove(monitorTrigger);
                    monitorTrigger.StopTrigger();
                }
            }

            if (MonitorRules.ContainsKey(monitorRule.Guid))
            {
                MonitorRules.Remove(monitorRule.Guid);
            }
        }

        #endregion

        #region Monitor Triggers

        /// <summary>
        /// Monitors the trigger_ trigger tick.
        /// </summary>
        /// <param name="monitorTrigger">The monitor trigger.</param>
        private void monitorTrigger_TriggerTick(MonitorTrigger monitorTrigger)
        {
            // Ticks that arrive for a rule no longer registered queue nothing.
            if (MonitorRules.ContainsKey(monitorTrigger.MonitorRuleGuid))
            {
                MonitorRule rule = MonitorRules[monitorTrigger.MonitorRuleGuid];
                // Each tick queues a new ActionerThread, so repeated ticks of one rule queue
                // repeated actions.
                actionnerQueue.AddActionerThread(new ActionerThread(rule));
            }
        }

        /// <summary>
        /// Removes all rules.
        /// </summary>
        public void RemoveAllRules()
        {
            // Removing from MonitorRules inside this loop is allowed because the loop enumerates
            // monitorTriggers. Dictionary.Remove on a Guid already removed by an earlier trigger
            // of the same rule does nothing. A rule with no triggers in the list stays registered.
            foreach (MonitorTrigger monitorTrigger in monitorTriggers)
            {
                monitorTrigger.TriggerTick -= monitorTrigger_TriggerTick;
                monitorTrigger.StopTrigger();
                // This removes the rule each trigger belongs to, by MonitorRuleGuid.
                MonitorRules.Remove(monitorTrigger.MonitorRuleGuid);
            }
            // The list is cleared after the loop rather than inside it, because the foreach still
            // enumerates it.
            monitorTriggers.Clear();
        }
        #endregion

        #region TriggerResults

        /// <summary>
        /// Adds a guid <=> monitoring result entry in the trigger results dictionary. Updates the entry if it already exists
        /// </summary>
        /// <param name="guid">Guid of the model rule</param>
        /// <param name="alertResult">Monitoring result type</param>
        public static void AddAlertResult(Guid guid, MonitoringAlertResult alertResult)
        {
            try
            {
                // The results dictionary is static and independent of the engine instance, and
                // this same lock guards all three result methods.
                lock (TriggerResultsLocker)
                {
                    if (!TriggerResults.ContainsKey(guid))
                    {
                        TriggerResults.Add(guid, alertResult);

                        Logger.GetLogger(typeof (MonitorEngine))
                            .Debug(string.Format(
                                "Alert result with guid {0} inserted in global trigger results dictionary", guid));
                    }
                    else
                    {
                        TriggerResults[guid] = alertResult;

                        Logger.GetLogger(typeof (MonitorEngine))
                            .Debug(string.Format(
                                "Alert result with guid {0} updated in global trigger results dictionary", guid));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger(typeof (MonitorEngine))
                    .Error(
                        string.Format(
                            "Unable to insert or update alert result with guid {0} in global trigger results dictionary", guid)
                        , e);
                // Failures are logged and then rethrown to the caller.
                throw;
            }
        }

        /// <summary>
        /// Removes a monitoring result entry from the results dictionary
        /// </summary>
        /// <param name="guid">Guid of the model rule</param>
        public static void RemoveAlertResult(Guid guid)
        {
            try
            {
                lock (TriggerResultsLocker)
                {
                    // Removing a Guid that has no stored result does nothing.
                    if (TriggerResults.ContainsKey(guid))
                    {
                        TriggerResults.Remove(guid);
                        Logger.GetLogger(typeof (MonitorEngine))
                            .Debug(
                                string.Format(
                                    "Alert result with guid {0} removed from global trigger results dictionary", guid));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger(typeof (MonitorEngine))
                    .Error(
                        string.Format(
                            "Unable to remove alert result with guid {0} from global trigger results dictionary", guid),
                        e);
                throw;
            }
        }

        /// <summary>
        /// Returns the monitoring result for the given model rule. Returns null if none is found
        /// </summary>
        /// <param name="guid">Guid of the model rule</param>
        /// <returns>Monitoring result</returns>
        public static MonitoringAlertResult GetAlertResult(Guid guid)
        {
            lock (TriggerResultsLocker)
            {
                MonitoringAlertResult alertResult;
                // Returns null when no result was stored for the Guid.
                return TriggerResults.TryGetValue(guid, out alertResult) ? alertResult : null;
            }
        }

        #endregion
    }
}
