/*
 * Keeps a bounded, in-memory queue of agents whose inventory is due and drives each one from
 * admission to completion. Entries are split into a high-priority pool and a standard pool: an
 * agent goes to the high-priority pool when its pulse shows MQTT disconnected or it has never been
 * inventoried. CheckEntry admits agents, and Publish puts the inventory command at the front of a
 * task and records its web guid as pending. Ack and ProcessResponse settle that guid; when none
 * remain pending, TerminateProcess removes the entry, and once the queue is empty it refills the
 * queue from the database. The queue is guarded by lockInstance, each element's WebGuidsAck by the
 * static lockAckDictionary, and a timer-driven CleanQueue terminates entries older than the
 * validity time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.Engine.Interceptors;
using Miletia.Async;
using Miletia.BaseConfiguration;
using Miletia.Common.ThreadUtils;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Common.Command;
using Miletia.Common.Commands.Common;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Common.Conformity;
using Miletia.Dao;
using Miletia.Dao.Adapter;
using Miletia.Dao.Interceptors;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Common.Manager.CustomTaskEngine;
using Miletia.Common.Models.Common;
using Miletia.Common.Utils;
using Miletia.Manager.Conformity;
using Miletia.Manager.Queue;
using Miletia.ManagerMqtt;
using IModel = Miletia.Common.Models.IModel;
using IModelError = Miletia.Common.Models.IModelError;

namespace Miletia.Manager.Engine.AutoInventoryEngine
{
    /// <inheritdoc cref="BaseCustomTaskEngine{TT,TS}" />
    /// <summary>
    /// Class AutoInventoryEngine.
    /// </summary>
    public class AutoInventoryEngine : BaseCustomTaskEngine<AutoInventoryEngine, AutoInventoryEngineSettings>, ICustomTaskEnginePublisher
    {
        /// <summary>
        /// Fixed web guid given to every inventory command this engine publishes, so each agent has
        /// at most one pending entry in WebGuidsAck. ProcessResponse also compares against it to
        /// accept responses whose queue entry is already gone.
        /// </summary>
        private static readonly Guid InventoryCommandGuid = new Guid("0BCF77A3-447E-4CEC-9538-BB7B3776A123");
        /// <summary>
        /// Static, so one lock covers the WebGuidsAck dictionaries of every element; it is taken
        /// separately from lockInstance and never held while waiting on it.
        /// </summary>
        private static readonly object lockAckDictionary = new object();
        private static AutoInventoryEngine _automaticInventoryEngineInstance;
        /// <summary>
        /// Read on every call to GetAutoInventoryFrequencyTimeSpan, so a frequency change is seen
        /// at once, while Enabled reflects it only at construction.
        /// </summary>
        private readonly Func<AutomaticInventoryFrequency> _getInventoryFrequency;
        /// <summary>
        /// Counts entries flagged HighPriority under lockInstance; CheckEntry compares the result
        /// with PriorityQueueSize. The cast assumes every queued element is an
        /// AutoInventoryElement.
        /// </summary>
        protected int CountPrioritaryElementsInQueue()
        {
            var count = 0;
            lock (lockInstance)
            {
                count = Queue.Count(x => ((AutoInventoryElement)x).HighPriority);
            }

            return count;
        }
        /// <summary>
        /// Counts the standard entries, compared with QueueSize. For example, with 3 high-priority
        /// and 97 standard entries and QueueSize 100, 97 &lt; 100, so a standard agent is still
        /// admitted.
        /// </summary>
        protected int CountStandardElementsInQueue()
        {
            var count = 0;
            lock (lockInstance)
            {
                count = Queue.Count(x => !((AutoInventoryElement)x).HighPriority);
            }

            return count;
        }

        #region public methods

        /// <summary>
        /// Gets the AutoInventoryEngine instance. AutoInventoryEngine is a singleton.
        /// </summary>
        /// <value>The AutoInventoryEngine instance.</value>
        public static AutoInventoryEngine Instance
        {
            get
            {
                // EnsureInitialized stores a single instance even if two threads race here; the
                // losing thread's factory result is discarded.
                return LazyInitializer.EnsureInitialized(ref _automaticInventoryEngineInstance, () => new AutoInventoryEngine());
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether auto inventory engine is enabled or not.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool Enabled { get; set; }

        #endregion
        #region private methods

        private AutoInventoryEngine() : this(ConfigurationManager.GetAutomaticInventoryFrequency) { }
        internal AutoInventoryEngine(Func<AutomaticInventoryFrequency> getInventoryFrequency) : base(new AutoInventoryEngineSettings())
        {
            _getInventoryFrequency = getInventoryFrequency ?? throw new ArgumentNullException(nameof(getInventoryFrequency));
            var freq = _getInventoryFrequency();
            // Enabled is derived from the frequency only here; later it changes only through its
            // setter or SwitchEnabledState.
            Enabled = freq != AutomaticInventoryFrequency.Never;
        }

        /// <summary>
        /// Maps the configured frequency to a fixed span: Monthly is always 30 days and Yearly 365,
        /// with no calendar arithmetic. agentIdentifier is used only to label the exit when
        /// inventory is disabled.
        /// </summary>
        public TimeSpan GetAutoInventoryFrequencyTimeSpan(string agentIdentifier = "")
        {
            var freq = _getInventoryFrequency();
            // Fallback for any enum value the switch does not list.
            TimeSpan autoInventoryFrequency = TimeSpan.FromDays(1);
            switch (freq)
            {
                case AutomaticInventoryFrequency.Never:
                    // Throws instead of returning, so every caller must be ready to catch
                    // ExitCustomTaskEngineException.
                    throw ExitQueueProcess(agentIdentifier, "inventory is disabled", "FrequencyNever");
                case AutomaticInventoryFrequency.Daily:
                    autoInventoryFrequency = TimeSpan.FromDays(1);
                    break;
                case AutomaticInventoryFrequency.Weekly:
                    autoInventoryFrequency = TimeSpan.FromDays(7);
                    break;
                case AutomaticInventoryFrequency.Monthly:
                    autoInventoryFrequency = TimeSpan.FromDays(30);
                    break;
                case AutomaticInventoryFrequency.Yearly:
                    autoInventoryFrequency = TimeSpan.FromDays(365);
                    break;
            }
            return autoInventoryFrequency;
        }

        /// <summary>
        /// Re-arms a queued entry after its agent has been updated. Agents with no entry are
        /// ignored, and entries whose agent no longer needs inventory are dropped. The whole step
        /// runs under lockInstance.
        /// </summary>
        internal void RetryPendingInventoryAfterAgentUpdate(AgentPoco agent)
        {
            lock (lockInstance)
            {
                var e = Get(agent.Id) as AutoInventoryElement;
                if (e == null)
                {
                    return;
                }

                // The agent is due when it has never been inventoried or its last run is at least
                // one period old. For example, with Weekly frequency, a LastInventory 8 days ago
                // is due, but one 3 days ago is not, so its entry is removed.
                var agentNeedsToInventory = Enabled
                        && agent.InventoryEnabled
                        && (agent.LastInventory == DateTime.MinValue || agent.LastInventory + GetAutoInventoryFrequencyTimeSpan() <= DateTime.UtcNow);
                if (!agentNeedsToInventory)
                {
                    Remove(e);
                    return;
                }

                // the agent needs to inventory again, but the version or something changed such that it must run another
                // run of inventory command with the new version
                lock (lockAckDictionary)
                {
                    // Publish refuses to send while WebGuidsAck has any key, so clearing it lets
                    // the inventory command go out again.
                    e.WebGuidsAck.Clear();
                }

                // Resetting QueueTime restarts the window that CleanQueue measures, so the
                // re-armed entry is not swept straight away.
                e.QueueTime = DateTime.UtcNow;
                // An unparsable version leaves the previously stored AgentVersion in place.
                if (Version.TryParse(agent.DeviceAgentVersion, out var newVersion))
                { e.AgentVersion = newVersion; }
            }

        }
        /// <summary>
        /// Marks each known guid as acknowledged and removes it from the caller's list, leaving
        /// only the guids the element does not track. The list is changed in place. A null list, an
        /// unknown element or an error is logged, and the method still returns true; it returns
        /// false only when a Remove call reports failure.
        /// </summary>
        public bool Ack(Guid id, IList<Guid> webGuids)
        {
            var returnValue = true;
            try
            {
                if (webGuids == null)
                {
                    throw ExitQueueProcess(id.ToString(), "Ack webGuids value is null", "AckWebGuidsNull");
                }
                LogDebug(id.ToString(), $"Ack for webGuids {string.Join(" --- ", webGuids)})");
                var inventoryElement = Get(id) as AutoInventoryElement;

                if (inventoryElement == null)
                {
                    throw ExitQueueProcess(id.ToString(), "inventoryElement was not found during ack", "AckElementNotFound");
                }

                // Removals are gathered first and applied after the loop, because removing from
                // webGuids while enumerating it would invalidate the enumerator.
                var valueToRemove = new List<Guid>();
                foreach (var webGuid in webGuids)
                {
                    lock (lockAckDictionary)
                    {
                        if (inventoryElement.WebGuidsAck.ContainsKey(webGuid))
                        {
                            valueToRemove.Add(webGuid);
                            LogInfo(id.ToString(), "Ack of a webGuid Successful", webGuid.ToString());

                        }
                        if (inventoryElement.WebGuidsAck.ContainsKey(webGuid))
                        {
                            inventoryElement.WebGuidsAck[webGuid] = true;
                        }
                    }
                }

                foreach (var valueRemoved in valueToRemove)
                {
                    returnValue &= webGuids.Remove(valueRemoved);
                }
            }
            catch (ExitCustomTaskEngineException e)
            {
                LogDebug("Ack", e.Message);
            }
            catch (Exception e)
            {
                LogError("An error occurred while Ack", e);
            }

            return returnValue;
        }
        /// <summary>
        /// Returns the queued element for the agent, a newly created one, or null when a rule
        /// rejects the agent, with each rejection logged at debug level. The existing element is
        /// assigned to returnValue before the capacity checks run, so a later exit still returns
        /// it; only new agents are truly blocked by those checks.
        /// </summary>
        public override ICustomTaskEngineElement CheckEntry(IDaoContext context, CustomTaskEngineIdentifier queueIdentifier, bool allowCreation = false)
        {
            ICustomTaskEngineElement returnValue = null;
            try
            {
                // The log label prefers Identifier and falls back to Id when Identifier is empty.
                var logIdentifier = queueIdentifier.Identifier != Guid.Empty
                                        ? queueIdentifier.Identifier.ToString()
                                        : queueIdentifier.Id.ToString();

                if (!Enabled)
                {
                    throw ExitQueueProcess(logIdentifier, "auto inventory is disabled", "disabledAutoInventory");
                }
                LogDebug(logIdentifier, "check if the item is found in the queue");
                var isElementAlreadyPresentInTheQueue = false;
                returnValue = Get(queueIdentifier.Id);

                isElementAlreadyPresentInTheQueue = returnValue != null;
                if (returnValue != null)
                {
                    LogDebug(logIdentifier, "entry already exists");
                }
                else if (!allowCreation)
                {
                    throw ExitQueueProcess(logIdentifier, "the entry doesn't exist and creation is not allowed", "creationNotAllowed", allowCreation.ToString());
                }

                var daoAgentPulse = context.Create<DaoAgentPulse>();
                var agent = context.Transaction.Session.Load<AgentPoco>(queueIdentifier.Id);
                var pulseInfo = daoAgentPulse.Get(agent)?.PulseInfo;

                // High priority requires a pulse record; with no pulse record the agent is treated
                // as standard even if it was never inventoried. For example, a pulse with
                // MqttConnected false makes the entry high priority.
                var impossibleToReachDevice = pulseInfo != null && (!pulseInfo.MqttConnected || agent.LastInventory == DateTime.MinValue);

                if (impossibleToReachDevice)
                {
                    // Each pool has its own cap. With the default PriorityQueueSize of 50, the
                    // 51st unreachable agent is refused even if the standard pool has room.
                    if (Settings.PriorityQueueSize <= CountPrioritaryElementsInQueue())
                    {
                        throw ExitQueueProcess(logIdentifier, "the priority agent queue is full", "priorityAgentQueueFull", true.ToString());
                    }
                }
                else
                {
                    if (Settings.QueueSize <= CountStandardElementsInQueue())
                    {
                        throw ExitQueueProcess(logIdentifier, "the queue is full", "QueueFull", true.ToString());
                    }
                }

                if (!isElementAlreadyPresentInTheQueue)
                {
                    if (!agent.InventoryEnabled)
                    {
                        throw ExitQueueProcess(logIdentifier, "inventory disabled", "InventoryDisabled");
                    }
                    // Holds the time the next inventory is due. It stays null for
                    // never-inventoried agents, so they are always considered due. For example, a
                    // LastInventory 2 days ago with Daily frequency gives a due time 1 day ago,
                    // and the agent is admitted.
                    DateTime? agentStillAlive = null;
                    if (agent.LastInventory != DateTime.MinValue)
                    {
                        agentStillAlive = agent.LastInventory + GetAutoInventoryFrequencyTimeSpan(logIdentifier);
                    }
                    if (agentStillAlive.HasValue && agentStillAlive.Value > DateTime.UtcNow)
                    {
                        throw ExitQueueProcess(logIdentifier, "inventory not needed for the moment", "NoInventoryRequired");
                    }
                    // Version.Parse throws on a malformed version string; the general catch logs
                    // it and the method returns null without queuing the agent.
                    var element = new AutoInventoryElement
                    {
                        Id = agent.Id,
                        Identifier = agent.AgentIdentifier,
                        QueueTime = DateTime.UtcNow,
                        AgentVersion = Version.Parse(agent.DeviceAgentVersion),
                        HighPriority = impossibleToReachDevice
                    };
                    Add(element);
                    // The reported position is the queue count just after the add, so the first
                    // element added to an empty queue logs 1.
                    LogInfo(logIdentifier, "element is added to the queue at queue position ", Count().ToString());
                    returnValue = element;
                }
            }
            catch (ExitCustomTaskEngineException e)
            {
                LogDebug("CheckEntry", e.Message);
            }
            catch (Exception e)
            {
                LogError("An error occurred while checking the queue of the auto inventory queue", e);
            }

            return returnValue;
        }

        /// <summary>
        /// Applies a device's reply to a pending command. It returns false on any exit or error,
        /// except for the inventory command with no queue entry. Whatever happens, the finally
        /// block drops the guid and ends the entry once nothing is pending.
        /// </summary>
        public bool ProcessResponse(IDaoContext context, Guid identifier, CommandResponse commandResponse)
        {
            var returnValue = true;
            var webGuid = commandResponse.WebGuid;
            AutoInventoryElement inventoryElement = null;
            try
            {
                inventoryElement = Get(identifier) as AutoInventoryElement;
                if (inventoryElement == null)
                {
                    throw ExitQueueProcess(identifier.ToString(), "ProcessResponse element was not found", "ProcessResponseELementNotFound", webGuid.ToString());
                }

                // A guid that was never published exits here and so is not removed below. If the
                // element's dictionary is already empty, the finally block still terminates the
                // entry.
                lock (lockAckDictionary)
                {
                    if (!inventoryElement.WebGuidsAck.ContainsKey(webGuid))
                    {
                        throw ExitQueueProcess(identifier.ToString(), "ProcessResponse element webGuid was not found", "ProcessResponseELementNotFound", webGuid.ToString());
                    }
                }

                var daoAgent = context.Create<DaoAgent>();
                var agent = daoAgent.Get(identifier);
                var id = agent.Id;
                LogInfo(id.ToString(), "ProcessResponse for webGuid", webGuid.ToString());
                var model = commandResponse.ResponseValue;
                switch (model)
                {
                    case GenerateInventoryModel autoInventoryModel:
                        id = agent.Id;
                        LogDebug(id.ToString(), "the inventory was done on the device");
                        // The old agent is cloned before parsing, so the trigger receives both the
                        // before and the after state.
                        var agentChangedTriggerData = new AgentChangedTriggerData
                        {
                            OldAgent = agent.Clone()
                        };
                        IManagerAdapter agentAdapter = AdapterFactory.GetManagerAdapter(agent, context.Transaction);
                        // Configuration is parsed first, then inventory, and UpdateAgentFromModel
                        // applies the whole model last, so it can overwrite values set by the two
                        // earlier parses.
                        agentAdapter.Parser.Parse(agent, autoInventoryModel.ExportConfigurationModel);
                        agentAdapter.Parser.Parse(agent, autoInventoryModel.ExportInventoryModel);
                        agentAdapter.Parser.UpdateAgentFromModel(agent, autoInventoryModel);
                        agentChangedTriggerData.Agent = agent.Clone();

                        IInterceptorAction agentConformityInterceptor = new CompliancePropertiesInterceptorAction(
                            "InventoryResponse", new[] { agent.Id });

                        var triggerInterceptor = new TriggeredScenarioInterceptorAction("SucceededInventory", new ITriggerData[] { agentChangedTriggerData });

                        var agentApplicationInterceptor = new ApplicationsInterceptorAction(
                            "InventoryResponse", agent.Id);

                        // With no interceptor on the transaction, these three actions are silently
                        // skipped.
                        context.Transaction.Interceptor?.AddInterceptorAction(triggerInterceptor);
                        context.Transaction.Interceptor?.AddInterceptorAction(agentConformityInterceptor);
                        context.Transaction.Interceptor?.AddInterceptorAction(agentApplicationInterceptor);

                        // Runs only after a successful commit. It refreshes the device list and
                        // starts a thread that receives the agent id.
                        context.Transaction.TransactionCommitted += () =>
                        {
                            AsyncRequestEngine.Instance.RefreshDevicesList();
                            ThreadManager.CreateThread<int>(UpdateEngineManager.ForceSyncAgentIfVncNeeded, "ForceSyncAgentIfVNCNeeded").Start(agent.Id);
                        };
                        DaoUtils.Update(context.Transaction, agent);
                        break;
                    // An error reply is only logged, but the finally block still removes its guid,
                    // so a failed inventory frees the queue slot just like a successful one.
                    case IModelError errorModel:
                        id = agent.Id;
                        LogWarn(id.ToString(), "ProcessResponse has failed on the agent side");
                        id = agent.Id;
                        LogWarn(id.ToString(), errorModel.Message);
                        break;
                }
            }
            catch (ExitCustomTaskEngineException e)
            {
                returnValue = false;
                LogDebug("ProcessResponse", e.Message);
            }
            catch (Exception e)
            {
                returnValue = false;
                LogError("An error occurred while ProcessResponse of the inventoryQueue", e);
            }
            finally
            {
                // Removing the guid whatever the outcome prevents a failed response from holding
                // the entry until CleanQueue sweeps it.
                lock (lockAckDictionary)
                {
                    if (inventoryElement != null && inventoryElement.WebGuidsAck.ContainsKey(webGuid))
                    {
                        inventoryElement.WebGuidsAck.Remove(webGuid);
                    }
                }

                if (inventoryElement != null && !inventoryElement.WebGuidsAck.Any())
                {
                    TerminateProcess(context, identifier);
                }

                // A response to the inventory command whose entry was already removed, for example
                // by CleanQueue, is treated as success rather than failure.
                var isCommandInventory = webGuid == InventoryCommandGuid;
                if (inventoryElement == null && isCommandInventory)
                {
                    LogWarn(identifier.ToString(), "The command was found, but were no element matching in the queue");
                    returnValue = true;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Adds the inventory command to the task and records its guid as unacknowledged. It
        /// returns false when the task is null, the element is missing, a command is still pending,
        /// or an error occurs. Inserting at index 0 makes inventory run before the task's other
        /// commands.
        /// </summary>
        public bool Publish(IDaoContext context, Guid id, Task task)
        {
            var returnValue = true;
            try
            {
                if (task == null)
                {
                    throw ExitQueueProcess(id.ToString(), "task should not be null", "PublishTaskIsNull");
                }

                var elementToPublish = Get(id) as AutoInventoryElement;

                if (elementToPublish == null)
                {
                    throw ExitQueueProcess(id.ToString(), "autoInventory element  is not found", "PublishElementNotFound");
                }

                lock (lockAckDictionary)
                {
                    if (elementToPublish.WebGuidsAck.Any())
                    {
                        throw ExitQueueProcess(id.ToString(), "commands were already published to the device", "PublishCommandAlreadyPublished");
                    }
                }

                LogDebug(id.ToString(), "start Publish device inventory");
                var generateInventory = new GenerateInventoryCommand
                {
                    WebGuid = InventoryCommandGuid,
                    Model = new GenerateInventoryModel { DoConfiguration = true, DoInventory = true }
                };

                // Checked again because lockAckDictionary was released after the guard above.
                lock (lockAckDictionary)
                {
                    if (!elementToPublish.WebGuidsAck.ContainsKey(generateInventory.WebGuid))
                    {
                        elementToPublish.WebGuidsAck.Add(generateInventory.WebGuid, false);
                    }
                }

                LogDebug(elementToPublish.Id.ToString(), "inventory is ready and configured");

                task.Commands.Insert(0, generateInventory);

                try
                {
                    // Sends an MQTT nudge to the agent; an unavailable broker is ignored because
                    // the command already sits in the task.
                    MqttEngine.GetInstance().Publish(elementToPublish.AgentVersion, elementToPublish.Identifier, "/patch-management/action/checkUpdates");
                }
                catch (MqttNotAvailableException)
                {
                }
            }
            catch (ExitCustomTaskEngineException e)
            {
                LogDebug("Publish", e.Message);
                returnValue = false;
            }
            catch (Exception e)
            {
                LogError("An error occurred while publish of the auto inventory", e);
                returnValue = false;
            }

            return returnValue;
        }
        /// <summary>
        /// Returns the result of Remove, or false when no element matches or an error occurs.
        /// Emptying the queue triggers a refill, so each completion can lead to new admissions.
        /// </summary>
        public override bool TerminateProcess(IDaoContext context, Guid identifier)
        {
            bool returnValue = false;
            try
            {
                LogDebug(identifier.ToString(), "auto inventory FinalizeProcess");
                var element = Get(identifier) as AutoInventoryElement;
                if (element != null)
                {
                    returnValue = Remove(element);
                    LogInfo(identifier.ToString(), "element is removed from the queue, queueSize", Count().ToString());
                }
                else
                {
                    LogInfo(identifier.ToString(), "element has not been removed from the queue, queueSize", Count().ToString());
                }

                if (Empty())
                {
                    LogDebug(identifier.ToString(), "queue is empty, start searching for new devices to update");
                    ProceedDevicesWithMqttWithOutdatedInventory(context);

                }
            }
            catch (ExitCustomTaskEngineException e)
            {
                LogDebug("Terminate Process", e.Message);
            }
            catch (Exception e)
            {
                LogError("An error occurred while TerminateProcess of the auto inventory queue", e);
            }

            return returnValue;
        }

        private void ProceedDevicesWithMqttWithOutdatedInventory(IDaoContext context)
        {
            // Passes MqttLoad (40 unless configured) and the frequency span to the DAO. When the
            // frequency is Never, the span call throws, and TerminateProcess catches and logs it.
            var agentIds = context.Create<DaoAgent>().GetDevicesNeedingInventory(Settings.MqttLoad, GetAutoInventoryFrequencyTimeSpan());
            if (agentIds != null && agentIds.Count > 0)
            {
                LogInfo("DevicesWithoutProViewerAndWithMqttConnectedAndOnline", "agent found ready to update nb", agentIds.Count.ToString());
                foreach (var id in agentIds)
                {

                    LogDebug(id.ToString(), "agent is ready to update proViewer");
                    var idToCheck = new CustomTaskEngineIdentifier { Id = id };
                    // CheckEntry runs with creation allowed; only agents it returns as elements
                    // get an agent-sync MQTT message, so rejected agents are skipped quietly.
                    if (CheckEntry(context, idToCheck, true) is AutoInventoryElement element)
                    {
                        try
                        {
                            MqttEngine.GetInstance().PublishAgentSync(element.AgentVersion, element.Identifier);
                        }
                        catch (MqttNotAvailableException)
                        {
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// The whole sweep holds lockInstance and works on a snapshot, because TerminateProcess
        /// removes entries from the live queue. With the default validity of 15 minutes, an entry
        /// queued 16 minutes ago is terminated. A single DaoContext serves every termination,
        /// including any refill it triggers.
        /// </summary>
        protected override void CleanQueue(object source, System.Timers.ElapsedEventArgs e)
        {
            lock (lockInstance)
            {
                try
                {
                    using (var context = DaoContext.Create())
                    {
                        foreach (var element in Queue.ToArray())
                        {
                            var logIdentifier = element.Id.ToString();
                            LogInfo("CleanQueue", "check for cleaning", logIdentifier);
                            if (element.QueueTime.AddMinutes(Settings.QueueItemValidityTime) < DateTime.UtcNow)
                            {
                                LogInfo("CleanQueue", "item needs to be clean", logIdentifier);
                                TerminateProcess(context, element.Identifier);
                                LogInfo("CleanQueue", "clean successful", logIdentifier);
                            }
                        }
                    }
                }
                catch (ExitCustomTaskEngineException exception)
                {
                    LogDebug("CleanQueue", exception.Message);
                }
                catch (Exception exception)
                {
                    LogError("An error occurred while cleaning the queue of the inventory", exception);
                }
            }
        }

        /// <summary>
        /// osFamily is ignored, and entries already queued stay in place; only new admissions
        /// through CheckEntry are affected.
        /// </summary>
        public override void SwitchEnabledState(bool enabled, OSFamily osFamily)
        {
            Enabled = enabled;
        }

    }
}
