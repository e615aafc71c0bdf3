/*
 * Tracks devices going online or offline and turns those changes into on/off incidents and batched
 * notification mails. Device events arrive through Process, group moves through the
 * AgentGroupChanged event, and rule edits through ProcessRuleChange. Each of these launches a
 * cancellable background processor, kept one per agent or one per rule in two concurrent maps, and
 * a repeating timer launches a full recurrent check at each quarter hour. CreateIncident and
 * CloseIncidents persist incidents and queue the ones that need a mail in two in-memory lists
 * guarded by one lock. A one-shot timer, started by the first queued item, later turns those lists
 * into mail commands per notification group and empties them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using NHibernate;
using Miletia.Async;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.Action;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.ViewModels.MonitoringViewModels;
using Miletia.Manager.Common.Event;
using Miletia.Manager.Common.Monitoring;
using Miletia.SchedulingEngine;
using Timer = System.Timers.Timer;

namespace Miletia.MonitoringEngine
{
    /// <summary>
    /// On/off monitoring engine
    /// </summary>
    public sealed class OnlineOfflineMonitoringEngine : IMonitoringEngine
    {
        /// <summary>
        /// Singleton built once through LazyInitializer, with _instance as the backing slot; the
        /// constructor is private, so other code reaches the engine here, and building it starts
        /// the recurring timer and subscribes to group changes.
        /// </summary>
        public static readonly OnlineOfflineMonitoringEngine Instance = LazyInitializer.EnsureInitialized(ref _instance, () => new OnlineOfflineMonitoringEngine());
        private static readonly OnlineOfflineMonitoringEngine _instance;
        /// <summary>
        /// Maps an agent id to the token source of that agent's running state change processor,
        /// with at most one entry per agent.
        /// </summary>
        private ConcurrentDictionary<int, CancellationTokenSource> _runningStateChangeProcessors;
        /// <summary>
        /// Maps a rule id to the token source of a rule-specific recurrent processor; key 0 holds
        /// the quarter-hour processor that covers every rule.
        /// </summary>
        private ConcurrentDictionary<int, CancellationTokenSource> _recurrentChangeProcessors;
        public ConcurrentDictionary<int, CancellationTokenSource> RunningStateChangeProcessors => _runningStateChangeProcessors ??
                                                                                                  (_runningStateChangeProcessors = new ConcurrentDictionary<int, CancellationTokenSource>());
        public ConcurrentDictionary<int, CancellationTokenSource> RecurrentProcessors => _recurrentChangeProcessors ??
                                                                                         (_recurrentChangeProcessors = new ConcurrentDictionary<int, CancellationTokenSource>());
        /// <summary>
        /// Incidents opened since the last mail was sent, waiting for the next notification; read
        /// and changed only under _incidentsListLock.
        /// </summary>
        private readonly IList<IncidentOnOffPoco> _createdIncidents;
        /// <summary>
        /// Incidents closed since the last mail was sent, waiting for the next notification; read
        /// and changed only under _incidentsListLock.
        /// </summary>
        private readonly IList<IncidentOnOffPoco> _closedIncidents;
        private readonly DaoFactory _daoFactory;
        /// <summary>
        /// One lock guards both lists and the whole mail send, so queueing an incident and sending
        /// the batch never interleave.
        /// </summary>
        private readonly object _incidentsListLock;
        private readonly Timer _timer;
        private readonly Timer _mailTimer;
        private readonly AsyncRequestEngine _asyncEngine;

        /// <summary>
        /// Constructor
        /// </summary>
        private OnlineOfflineMonitoringEngine()
        {
            Logger.GetLogger(this).Info("On/off monitoring - Start online/offline monitoring engine");

            // Shared factory used by every method here except NotifyStateChanged, which builds its
            // own inside its task.
            _daoFactory = new DaoFactory();
            _incidentsListLock = new object();
            _createdIncidents = new List<IncidentOnOffPoco>();
            _closedIncidents = new List<IncidentOnOffPoco>();
            
            // Timer for processing on/off recurring rules 
            _timer = new Timer();
            // RecurringProcess recomputes the interval on each tick, so the 30 s set below applies
            // only to the first tick.
            _timer.Elapsed += RecurringProcess;
            _timer.AutoReset = true;
            // Enabled is set before Interval; assigning Interval on an enabled System.Timers.Timer
            // restarts its countdown, so the first tick comes 30 s after construction.
            _timer.Enabled = true;
            _timer.Interval = 30000;

            // Timer for delayed mail notification
            _mailTimer = new Timer();
            // One-shot timer: with AutoReset false it stops after each firing and is restarted by
            // the next queued incident, so everything queued within a 60 s window goes out in one
            // mail.
            _mailTimer.Elapsed += SendMailNotification;
            _mailTimer.Enabled = false;
            _mailTimer.AutoReset = false;
            _mailTimer.Interval = 60000;

            // Event handler for group change
            AgentGroupChangedEvent.AgentGroupChanged += ProcessGroupChange;

            _asyncEngine = AsyncRequestEngine.Instance;
        }

        /// <summary>
        /// Process method from MqttEventHandler
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public void Process(params object[] parameters)
        {
            // The timestamp is taken before validation, so the processor receives the time the
            // event arrived.
            DateTime timestamp = DateTime.UtcNow;

            // Expected parameters are the event type string, a LastPulsePoco, the online flag and
            // the MQTT-connected flag; any other count or type ends the call silently.
            if (parameters.Length != 4)
                return;

            string eventType = parameters[0] as string;

            if (eventType == null)
                return;

            LastPulsePoco lastPulsePoco = parameters[1] as LastPulsePoco;

            if (lastPulsePoco == null)
                return;

            bool isOnline;
            object paramValue = parameters[2];

            if (paramValue is bool)
                isOnline = (bool)paramValue;
            else
                return;

            bool mqttConnected;
            paramValue = parameters[3];

            if (paramValue is bool)
                mqttConnected = (bool)paramValue;
            else
                return;

            // The UI refresh is sent for every valid event, including those that launch no
            // processor.
            NotifyStateChanged(lastPulsePoco.agent_Id, isOnline, mqttConnected);

            // Only "IsOnlineChanged" starts a state change processor; any other event type stops
            // after the UI refresh.
            if (eventType == "IsOnlineChanged")
            {
                // If the event is about a state change (online/offline)

                Logger.GetLogger(this).Info($"On/off monitoring - Creation of a StateChangeProcessorThread because a device has changed state (new state : {(isOnline ? "online" : "offline")}, agentId : {lastPulsePoco.agent_Id})");

                // No old group or agent is passed here; those two values are only supplied for
                // group changes.
                LaunchStateChangeProcessor(lastPulsePoco, isOnline, timestamp, null, null, OnOffIncidentReason.DeviceStatusChanged);
            }
            // Note that for now we do nothing when we receive MQTT Online property update mqtt message,
            // because it could only happens right after we receive MQTT online state message (see ACC-212)
        }

        /// <summary>
        /// Process method when a rule has been edited
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="isEnabled"></param>
        /// <returns></returns>
        public void ProcessRuleChange(int ruleId, bool isEnabled)
        {
            Logger.GetLogger(this).Info($"On/off monitoring - Creation of a RecurrentProcessorThread for a rule edition (ruleId : {ruleId})");

            // A rule edit starts a processor keyed by the rule id, which cancels any earlier
            // processor still running for the same rule.
            LaunchRecurrentProcessor(ruleId, isEnabled);
        }

        /// <summary>
        /// Process method when a group has been changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private void ProcessGroupChange(object sender, AgentGroupChangedEventArgs eventArgs)
        {
            DateTime timestamp = DateTime.UtcNow;
            // A short transaction of its own is used just to read the stored last pulse; it is
            // committed and closed before the processor is launched.
            DaoTransaction transaction = _daoFactory.CreateDaoTransaction();

            transaction.Begin();

            LastPulsePoco lastPulse = _daoFactory.CreateDaoLastPulse(transaction).Get(eventArgs.Agent.Id);

            transaction.Commit();
            transaction.CloseSession();

            Logger.GetLogger(this).Info($"On/off monitoring - Creation of a StateChangeProcessorThread because a device has changed group (old group id: {eventArgs.OldGroup?.Id}, new group id: {eventArgs.Agent?.Group?.Id}, agent state: {(lastPulse.IsOnline ? "online" : "offline")})");

            // The state passed on is the stored online flag rather than an event value, and the
            // old group and moved agent let the processor handle the change of membership.
            LaunchStateChangeProcessor(lastPulse, lastPulse.IsOnline, timestamp, eventArgs.OldGroup, eventArgs.Agent, OnOffIncidentReason.DeviceGroupChanged);
        }

        /// <summary>
        /// Return the number of millisecond until next quarter (0 - 15 - 30 - 45)
        /// </summary>
        /// <returns></returns>
        private static int TimeUntilNextQuarter()
        {
            // Uses local time; only the minute and second fields are read.
            DateTime now = DateTime.Now;
            int minuteInterval;

            // Each branch counts the minutes to the last minute before the next quarter (14, 29,
            // 44 or 59), and secondInterval counts to second 59. At 10:20:30 this gives
            // minuteInterval 9 and secondInterval 29, so (9*60+29)*1000 = 569000 ms, landing at
            // 10:29:59, one second before the boundary.
            if (now.Minute >= 15 && now.Minute < 30)
                minuteInterval = 29 - now.Minute;
            else if (now.Minute >= 30 && now.Minute < 45)
                minuteInterval = 44 - now.Minute;
            else if (now.Minute >= 45)
                minuteInterval = 59 - now.Minute;
            else
                minuteInterval = 14 - now.Minute;

            int secondInterval = 59 - now.Second;
            int totalInterval = (minuteInterval * 60 + secondInterval) * 1000;

            // At xx:14:59, xx:29:59, xx:44:59 or xx:59:59 both parts are zero, so a full 15
            // minutes is returned and the timer never gets a zero interval.
            if (totalInterval == 0)
                totalInterval = 15 * 60 * 1000;

            return totalInterval;
        }

        /// <summary>
        /// Process method called on each interval of the timer object
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="elapsedEventArgs"></param>
        private void RecurringProcess(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // Adding 2000 ms moves the next tick about one second past the boundary: from 10:20:30
            // it becomes 571000 ms, firing near 10:30:01. Setting Interval while the timer is
            // enabled restarts the countdown from now.
            _timer.Interval = TimeUntilNextQuarter() + 2000;

            // A tick just after a boundary sees almost 15 minutes to the next quarter and launches
            // a check. The startup tick, 30 s in, launches only when the next quarter is more than
            // 28 s away; otherwise it just reschedules onto the boundary.
            if (_timer.Interval > 30000)
            {
                Logger.GetLogger(this).Info("On/off monitoring - Creation of a RecurrentProcessorThread for a check made every quarter of an hour");

                // Without a rule id, this cancels every recurrent processor, rule-specific ones
                // included, and runs the full check under key 0.
                LaunchRecurrentProcessor();
            }
        }

        /// <summary>
        /// Notify the new state of the device for the UI
        /// </summary>
        /// <param name="agentId"></param>
        /// <param name="isOnline"></param>
        /// <param name="mqttConnected"></param>
        private void NotifyStateChanged(int agentId, bool isOnline, bool mqttConnected)
        {
            // Fire-and-forget on the thread pool: Process does not wait, and an exception inside
            // the task does not reach it.
            Task.Run(() =>
            {
                // A fresh factory and transaction are used inside the task; the transaction is
                // only read from and is closed in finally without a commit.
                DaoFactory daoFactory = new DaoFactory();
                DaoTransaction daoTransaction = daoFactory.CreateDaoTransaction();

                try
                {
                    daoTransaction.Begin();

                    Guid? agentIdentifier = daoFactory.CreateDaoAgent(daoTransaction).GetAgentIdentifier(agentId);

                    // Agents with no identifier get no UI refresh.
                    if (agentIdentifier != null)
                    {
                        _asyncEngine.RefreshDeviceStatus(agentIdentifier.Value, isOnline, mqttConnected);
                    }
                }
                finally
                {
                    daoTransaction.CloseSession();
                }
            });
        }

        /// <summary>
        /// Add the incident to the opened incidents list
        /// </summary>
        /// <param name="incident"></param>
        private void AddOpenedIncidents(IncidentOnOffPoco incident)
        {
            // The lock is held across the refresh, the list edits and the timer start, so
            // SendMailNotification cannot clear the lists midway.
            lock (_incidentsListLock)
            {
                // The monitoring view is refreshed for every created incident, even one not queued
                // for mail.
                _asyncEngine.RefreshOnOffMonitoring();

                // An incident is queued once per Id, and only when its rule is enabled and mails
                // on opening.
                if (_createdIncidents.All(i => i.Id != incident.Id) && incident.OnOffRule.Enabled && incident.OnOffRule.MailOnOpening)
                    _createdIncidents.Add(incident);

                // Remove all closed incidents linked to the same agent to prevent displaying two incidents
                // at the same time in mail notification
                // it can append if two incidents are closed just before sending the mail notification loop

                foreach (var incidentToRemove in _closedIncidents.Where(i => i.Agent.AgentIdentifier ==
                                                                            incident.Agent.AgentIdentifier)
                                                                 .ToList()
                                                                 .Where(incidentToRemove => incidentToRemove.EndDate < incident.StartDate))
                {
                    // Only closings that ended before this incident started are dropped. ToList
                    // copies the matches first, because removing from a List while enumerating it
                    // throws.
                    _closedIncidents.Remove(incidentToRemove);
                }

                // The 60 s window starts only if it is not already running, so a steady stream of
                // incidents does not push back the pending mail.
                StartMailTimerIfNeeded();
            }
        }

        /// <summary>
        /// Add the incident to the closed incidents list
        /// </summary>
        /// <param name="incidents"></param>
        private void AddClosedIncidents(IList<IncidentOnOffPoco> incidents)
        {
            // Same lock as AddOpenedIncidents and SendMailNotification, so a batch being sent is
            // not changed.
            lock (_incidentsListLock)
            {
                _asyncEngine.RefreshOnOffMonitoring();
                
                foreach (IncidentOnOffPoco incident in incidents)
                {
                    // A closed incident is queued once per Id, and only when its rule is enabled
                    // and mails on closing. Its opening entry is removed below even when the
                    // closing is not queued.
                    if (_closedIncidents.All(i => i.Id != incident.Id) && incident.OnOffRule.Enabled && incident.OnOffRule.MailOnClosing)
                        _closedIncidents.Add(incident);

                    // Remove the same incident from the opened incidents to prevent displaying it twice
                    // in mail notification
                    // it can append if the incident is opened and closed before sending the mail notification loop
                    foreach (var incidentToRemove in _createdIncidents.Where(i => i.Id == incident.Id).ToList())
                        _createdIncidents.Remove(incidentToRemove);
                }

                // The timer starts even for an empty list; when it fires, groups with nothing
                // queued produce no command.
                StartMailTimerIfNeeded();
            }
        }

        /// <summary>
        /// Delete all unprocessed on/off monitoring rules linked to deleted group
        /// </summary>
        /// <param name="deletedGroup">Group to be deleted</param>
        /// <returns>True if everything goes smoothly, false otherwise</returns>
        public bool DeleteRulesForGroup(GroupManual deletedGroup)
        {
            // The transaction is begun before the try; finally closes the session on both success
            // and failure.
            DaoTransaction transaction = _daoFactory.CreateDaoTransaction();
            transaction.Begin();
            try
            {
                var daoRules = _daoFactory.CreateDaoOnlineOfflineRule(transaction);
                // For each group returned by GetAllFromGroup for the deleted group, the rule
                // attached to that group, if any, is deleted along with its queued mail entries.
                foreach (var group in _daoFactory.CreateDaoGroupManual(transaction).GetAllFromGroup(deletedGroup))
                {
                    var rule = daoRules.GetByGroupId(group.Id);
                    if (rule != null)
                    {
                        // delete the incidents objects linked to the deleted rule
                        lock (_incidentsListLock)
                        {
                            // Queued closings and openings of this rule are purged so the next
                            // mail does not mention a deleted rule.
                            foreach (var incidentToRemove in _closedIncidents.Where(i => i.OnOffRule.Id == rule.Id)
                                .ToList())
                            {
                                _closedIncidents.Remove(incidentToRemove);
                            }

                            foreach (var incidentToRemove in _createdIncidents.Where(i => i.OnOffRule.Id == rule.Id)
                                .ToList())
                            {
                                _createdIncidents.Remove(incidentToRemove);
                            }
                        }

                        // The deletion is only staged in the transaction and takes effect at
                        // commit.
                        daoRules.Delete(rule);
                    }
                }

                // The refresh is hooked to the commit event, so the UI refreshes only if the
                // commit succeeds; any exception is logged and reported as false instead of being
                // raised.
                transaction.TransactionCommitted += () => _asyncEngine.RefreshOnOffMonitoring();
                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("An error occurs while deleting on/off monitoring rules", ex);
                return false;
            }
            finally
            {
                transaction.CloseSession();
            }
        }

        /// <summary>
        /// Delete all (open or closed) incidents linked to agent
        /// </summary>
        /// <param name="agent">Agent whose incidents should be deleted</param>
        /// <returns>True if everything goes smoothly, false otherwise</returns>
        public bool DeleteIncidentsForAgent(AgentPoco agent)
        {
            DaoTransaction transaction = _daoFactory.CreateDaoTransaction();
            transaction.Begin();
            try
            {
                var daoIncidents = _daoFactory.CreateDaoOnlineOfflineIncident(transaction);
                // Every incident of the agent, open or closed, is fetched and deleted in the same
                // transaction.
                var incidents = daoIncidents.GetAllByAgent(agent);

                foreach (var incident in incidents)
                    daoIncidents.Delete(incident);

                // Queued entries are matched by AgentIdentifier, not by incident Id, so all of the
                // agent's pending mail entries go.
                lock (_incidentsListLock)
                {
                    // Remove closed incidents linked to the same agent to prevent displaying them
                    // in next mail notification
                    foreach (var incidentToRemove in _closedIncidents.Where(i => i.Agent.AgentIdentifier == agent.AgentIdentifier).ToList())
                        _closedIncidents.Remove(incidentToRemove);

                    // Remove opened incidents linked to the same agent to prevent displaying them
                    // in next mail notification
                    foreach (var incidentToRemove in _createdIncidents.Where(i => i.Agent.AgentIdentifier == agent.AgentIdentifier).ToList())
                        _createdIncidents.Remove(incidentToRemove);
                }

                // As in DeleteRulesForGroup, the UI refresh runs only after a successful commit.
                transaction.TransactionCommitted += () => _asyncEngine.RefreshOnOffMonitoring();
                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error($"An error occurs while deleting on/off incidents for agent {agent.AgentIdentifier}", ex);
                return false;
            }
            finally
            {
                transaction.CloseSession();
            }
        }

        /// <summary>
        /// Launch RecurrentProcessorThread
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="isEnabled"></param>
        /// <returns>Task</returns>
        private void LaunchRecurrentProcessor(int? ruleId = null, bool? isEnabled = null)
        {
            // A new token source per launch, registered in RecurrentProcessors so a later launch
            // can cancel it.
            CancellationTokenSource cts = new CancellationTokenSource();
            // The processor gets its start time, token and the optional rule id and enabled flag;
            // both null means a full check.
            RecurrentProcessorThread recurrentProcessorThread = new RecurrentProcessorThread(DateTime.UtcNow, cts.Token, ruleId, isEnabled);

            // The rule-specific path needs both values; if only one is supplied, the call falls
            // into the full-check path.
            if (ruleId != null && isEnabled != null)
            {
                // Cancelling first frees the key, so TryAdd normally succeeds; it fails only if
                // another launch for the same rule inserted between the two steps, and then the
                // new processor is not started.
                CancelExistingRecurrentProcessor((int)ruleId);

                // Passing the token to Task.Run means a processor cancelled before it starts never
                // runs.
                if (RecurrentProcessors.TryAdd((int)ruleId, cts))
                    Task.Run(recurrentProcessorThread.ProcessAsync, cts.Token);
                else
                    Logger.GetLogger(this).Error($"On/off monitoring - Error when launching recurrent processor thread. There is already a running recurrent processor thread for rule : {ruleId}.");
            }
            else
            {
                // The full check replaces every running recurrent processor, whatever its key.
                CancelAllRecurrentProcessor();

                // Key 0 marks the quarter-hour processor.
                if(RecurrentProcessors.TryAdd(0, cts))
                    Task.Run(recurrentProcessorThread.ProcessAsync, cts.Token);
                else
                    Logger.GetLogger(this).Error("On/off monitoring - Error when launching recurrent processor thread. There is already a running recurrent processor thread trigger every 15min.");
            }
        }

        /// <summary>
        /// Cancel RecurrentProcessorThread for specified rule
        /// </summary>
        /// <param name="ruleId"></param>
        private void CancelExistingRecurrentProcessor(int ruleId)
        {
            CancellationTokenSource cts;

            // TryRemove lets only one caller obtain a given source, so each source is cancelled
            // and disposed once.
            if (RecurrentProcessors.TryRemove(ruleId, out cts) && cts != null)
            {
                Logger.GetLogger(this).Info($"On/off monitoring - Cancel running recurrent processor thread for the same rule (ruleId : {ruleId})");

                // Cancel signals the running processor through its token; the source is disposed
                // right after, as no one else holds it in the map.
                cts.Cancel();
                cts.Dispose();
            }
        }

        /// <summary>
        /// Cancel all running RecurrentProcessorThread
        /// </summary>
        private void CancelAllRecurrentProcessor()
        {
            // Debug log of how many processors are about to be cancelled.
            if (RecurrentProcessors.Any())
                Logger.GetLogger(this).Debug($"On/off monitoring - Found {RecurrentProcessors.Count} running recurrent processor thread(s) when launching a processor triggered every 15min.");

            // Each source in the map is cancelled and disposed, then the map is cleared so key 0
            // is free for the new processor.
            foreach (var item in RecurrentProcessors)
            {
                Logger.GetLogger(this).Info("On/off monitoring - Cancel a running recurrent processor thread before launching a processor triggered every 15min.");

                item.Value.Cancel();
                item.Value.Dispose();
            }

            RecurrentProcessors.Clear();
        }

        /// <summary>
        /// Launch StateChangeProcessorThread
        /// </summary>
        /// <returns>Task</returns>
        private void LaunchStateChangeProcessor(LastPulsePoco lastPulsePoco, bool isOnline, DateTime eventDateTime, GroupManual oldGroup, AgentPoco agent, OnOffIncidentReason reason)
        {
            // The newest event wins: an older processor for the same agent is cancelled before the
            // new one is created.
            CancelExistingStateChangeProcessor(lastPulsePoco.agent_Id);

            CancellationTokenSource cts = new CancellationTokenSource();
            // The processor receives the last pulse, the new state, the event time, the old group
            // and agent (for group changes only) and the incident reason.
            StateChangeProcessorThread stateChangeProcessorThread = new StateChangeProcessorThread(lastPulsePoco, isOnline, eventDateTime, oldGroup, agent, cts.Token, reason);

            // TryAdd fails only if another launch for the same agent inserted between cancel and
            // add; the failure is logged and this processor is not started.
            if (RunningStateChangeProcessors.TryAdd(lastPulsePoco.agent_Id, cts))
                Task.Run(stateChangeProcessorThread.ProcessOnOffChangeAsync, cts.Token);
            else
                Logger.GetLogger(this).Error($"On/off monitoring - Error when launching state change processor thread for agent : {lastPulsePoco.agent_Id}");
        }

        /// <summary>
        /// Cancel StateChangeProcessorThread for specified agent
        /// </summary>
        /// <param name="agentId"></param>
        private void CancelExistingStateChangeProcessor(int agentId)
        {
            CancellationTokenSource cts;

            // TryRemove hands the source to a single caller, which cancels and disposes it.
            if (RunningStateChangeProcessors.TryRemove(agentId, out cts) && cts != null)
            {
                Logger.GetLogger(this).Info($"On/off monitoring - Cancel running state change processor thread for the same agent (agentId : {agentId})");

                cts.Cancel();
                cts.Dispose();
            }
        }

        /// <summary>
        /// Start mail notification timer
        /// </summary>
        private void StartMailTimerIfNeeded()
        {
            // Because AutoReset is false, Enabled is false again after each firing, so the next
            // queued incident opens a new window.
            if (!_mailTimer.Enabled)
                _mailTimer.Start();
        }

        /// <summary>
        /// Process method called on each interval of the mail timer object
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="elapsedEventArgs"></param>
        private void SendMailNotification(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // Held for the whole send, so incidents queued meanwhile wait and go into the next
            // batch instead of being cleared unsent.
            lock (_incidentsListLock)
            {
                DaoTransaction currentTransaction = _daoFactory.CreateDaoTransaction();

                currentTransaction.Begin();

                // Generate command in order to send notification mail
                List<string> commandsGroupToProcess = new List<string> {"1", "2", "3", "4", "5"};

                // Generate specific command
                Publisher.PublishPoliciesCommands(currentTransaction, commandsGroupToProcess.Select(group => GenerateCommandForSpecificGroup(currentTransaction, group))
                                                                                             .Where(commandsForGroup => commandsForGroup != null)
                                                                                             .ToArray());

                // All group commands are published in one transaction and committed together.
                currentTransaction.Commit();
                currentTransaction.CloseSession();
                
                // The lists are cleared only after the commit returns; each queued incident then
                // counts as mailed.
                _createdIncidents.Clear();
                _closedIncidents.Clear();
            }
        }

        /// <summary>
        /// Generate command for specific group of device
        /// </summary>
        /// <param name="transaction">Daotransaction</param>
        /// <param name="commandGroupId">group of command</param>
        /// <returns></returns>
        private CommandPoco GenerateCommandForSpecificGroup(DaoTransaction transaction, string commandGroupId)
        {
            // Android agents are left out. An incident goes into this group's mail when its rule
            // lists the group id among its opening or closing mail groups, so one incident can
            // appear in several groups' commands.
            var opennedIncidents = _createdIncidents.Where(incident => !incident.Agent.IsAndroid && incident.OnOffRule.OpenMailGroupsId.Any(gId => gId == commandGroupId)).ToList();
            var closedIncidents = _closedIncidents.Where(incident => !incident.Agent.IsAndroid && incident.OnOffRule.CloseMailGroupsId.Any(gId => gId == commandGroupId)).ToList();
            
            // Create the aggregate ViewModel of incidents for mail

            var group = _daoFactory.CreateDaoGroup(transaction);

            // Incidents are grouped by their rule's device group, so the mail lists them under
            // group headings.
            var groupedOpenedIncidents = opennedIncidents.GroupBy(i => i.OnOffRule.GroupId);
            var dicOpenedIncidents = new Dictionary<string, List<OnOffIncidentItemViewModel>>();
            
            foreach (var element in groupedOpenedIncidents)
            {
                // Group id -1 gets the localized all-devices label; any other id has its name read
                // from the database in the caller's transaction.
                string groupName = element.Key == -1 ? Localization.Instance["GroupsController_all_devices"] : group.Get(element.Key).Name;

                dicOpenedIncidents.Add(groupName, element.Select(incident => BuildOnOffIncidentItemViewModel(incident, transaction))
                                                         .ToList());
            }

            var groupedClosedIncidents = closedIncidents.GroupBy(i => i.OnOffRule.GroupId);
            var dicClosedIncidents = new Dictionary<string, List<OnOffIncidentItemViewModel>>();

            foreach (var element in groupedClosedIncidents)
            {
                string groupName = element.Key == -1 ? Localization.Instance["GroupsController_all_devices"] : group.Get(element.Key).Name;

                dicClosedIncidents.Add(groupName, element.Select(incident => BuildOnOffIncidentItemViewModel(incident, transaction))
                                                         .ToList());
            }

            // The counts are distinct agents, not incidents: two open incidents for agent A and
            // one for agent B give OpenedIncidentsNbr 2.
            var onOffDataTrigger = new OnOffTriggerData
            {
                OpenedIncidents = dicOpenedIncidents, ClosedIncidents = dicClosedIncidents, OpenedIncidentsNbr = opennedIncidents.GroupBy(i => i.Agent.AgentIdentifier).Count(), ClosedIncidentsNbr = closedIncidents.GroupBy(i => i.Agent.AgentIdentifier).Count()
            };
   
            // Create the command and call SendMailAction
            if (onOffDataTrigger.OpenedIncidents.Any() || onOffDataTrigger.ClosedIncidents.Any())
            {
                // The action is limited to this one mail group with the on/off notification type,
                // and its resulting command is returned for publishing.
                var sendMailAction = new SendNotificationAction {MailGroupsId = new[] {commandGroupId}, NotificationType = NotificationType.OnOff};
                return sendMailAction.RunAction(null, onOffDataTrigger, transaction);
            }

            // Null means nothing to report for this group; SendMailNotification filters nulls out.
            return null;
        }

        /// <summary>
        /// Create a OnOffIncidentItemViewModel directly from an IncidentOnOffPoco
        /// </summary>
        /// <param name="incident">incident</param>
        /// <param name="transaction">db session</param>
        /// <returns></returns>
        public OnOffIncidentItemViewModel BuildOnOffIncidentItemViewModel(IncidentOnOffPoco incident, DaoTransaction transaction)
        {
            // This DAO uses the caller's transaction and is only needed for open incidents.
            var daoLastPulse = _daoFactory.CreateDaoLastPulse(transaction);

            // DeviceName reads "machine (ip)". Dates are shown in server local time as dd/MM/yy -
            // HH:mm, with a device-time suffix only when it differs. On a UTC+1 server, StartDate
            // 08:00 UTC shows 09:00; a device time of 09:00 adds nothing, while 10:00 adds the
            // suffix. End fields show "-" and "" until the incident is closed.
            var incidentModel = new OnOffIncidentItemViewModel()
            {
                Id = incident.Id,
                DeviceName = incident.Agent.MachineName + " (" + incident.Agent.IpAddress + ")",
                IsOpen = incident.Status == IncidentOnOffStatus.Opened,
                StartDate = incident.StartDate,
                FormattedStartDate = $"{incident.StartDate.ToLocalTime():dd/MM/yy - HH:mm}",
                StartDateOnDevice = incident.StartDateOnDevice,
                FormattedStartDateOnDevice = incident.StartDate.ToLocalTime() != incident.StartDateOnDevice ? $"({Localization.Instance["Mail_Incident_OnDevice"]} {incident.StartDateOnDevice:dd/MM/yy - HH:mm})" : "",
                EndDate = incident.EndDate,
                FormattedEndDate = incident.Status != IncidentOnOffStatus.Closed ? "-" : $"{incident.EndDate.ToLocalTime():dd/MM/yy - HH:mm}",
                EndDateOnDevice = incident.EndDateOnDevice,
                FormattedEndDateOnDevice = incident.Status != IncidentOnOffStatus.Closed || incident.EndDate.ToLocalTime() ==  incident.EndDateOnDevice ? "" : $"({Localization.Instance["Mail_Incident_OnDevice"]} {incident.EndDateOnDevice:dd/MM/yy - HH:mm})",
                OpeningReason = incident.OpeningReason,
                ClosingReason = incident.ClosingReason,
                DeviceSingleLink = $"/Device/{incident.Agent.AgentIdentifier}#/Monitor/SystemInformations"
            };

            // Open incidents also show when the device last pulsed, read fresh from the database.
            if (incident.Status == IncidentOnOffStatus.Opened)
            {
                var lastPulse = daoLastPulse.Get(incident.Agent.Id);
                incidentModel.LastPulse = lastPulse.LastPulse;
            }

            return incidentModel;
        }

        /// <summary>
        /// Create new incident
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="agent"></param>
        /// <param name="startDate"></param>
        /// <param name="startDateOnDevice"></param>
        /// <param name="openingReason">Incident opening reason</param>
        internal void CreateIncident(OnlineOfflineRulePoco rule, AgentPoco agent, DateTime startDate, DateTime startDateOnDevice, OnOffIncidentReason openingReason)
        {
            // Android agents never get incidents.
            if (agent.IsAndroid)
                return;

            DaoTransaction transaction = _daoFactory.CreateDaoTransaction();
            transaction.Begin();

            var daoLastPulse = _daoFactory.CreateDaoLastPulse(transaction);
            var daoIncidentOnOff = _daoFactory.CreateDaoOnlineOfflineIncident(transaction);

            // The stored last pulse is re-read at creation time, so a device that is already back
            // online gets no incident.
            LastPulsePoco lastPulse = daoLastPulse.Get(agent.Id);
            // Open incidents for this rule and agent; if one exists, no duplicate is created.
            IList<IncidentOnOffPoco> ongingIncidents = daoIncidentOnOff.GetAllOpenByAgentAndRule(rule.Id, agent);

            if (!lastPulse.IsOnline && !ongingIncidents.Any())
            {
                IncidentOnOffPoco incidentOnOffPoco = new IncidentOnOffPoco
                {
                    OnOffRule = rule,
                    Agent = agent,
                    StartDate = startDate,
                    StartDateOnDevice = startDateOnDevice,
                    Status = IncidentOnOffStatus.Opened,
                    OpeningReason = openingReason
                };

                // Forces NHibernate's lazy proxies for the agent and rule to load while the
                // session is open. The incident is queued after the session closes, and building
                // the mail reads both objects, which an uninitialized proxy cannot serve once its
                // session is closed.
                if (!NHibernateUtil.IsInitialized(incidentOnOffPoco.Agent))
                    NHibernateUtil.Initialize(incidentOnOffPoco.Agent);

                if (!NHibernateUtil.IsInitialized(incidentOnOffPoco.OnOffRule))
                    NHibernateUtil.Initialize(incidentOnOffPoco.OnOffRule);

                // Saved and committed before queueing, so only persisted incidents reach the mail
                // lists.
                daoIncidentOnOff.Save(incidentOnOffPoco);
                transaction.Commit();

                transaction.CloseSession();

                // Runs after the session is closed; AddOpenedIncidents takes the list lock itself.
                AddOpenedIncidents(incidentOnOffPoco);
                Logger.GetLogger(this).Debug($"On/off monitoring - incident created id: {incidentOnOffPoco.Id} (for agent id: {agent.AgentIdentifier}) (opening reason : {incidentOnOffPoco.OpeningReason})");
            }
            else if (lastPulse.IsOnline)
            {
                // Nothing was written, so the session is closed without a commit.
                transaction.CloseSession();
                Logger.GetLogger(this).Debug($"On/off monitoring - incident not created because agent is back online (for agent id: {agent.AgentIdentifier}) (opening reason : {openingReason})");
            }
            else if (ongingIncidents.Any())
            {
                // Nothing was written here either, so the session is closed without a commit.
                transaction.CloseSession();
                Logger.GetLogger(this).Debug($"On/off monitoring - incident not created because there is already an incident for this agent (for agent id: {agent.AgentIdentifier}) (opening reason : {openingReason})");
            }
        }

        /// <summary>
        /// Close passed incidents
        /// </summary>
        /// <param name="incidentsToClose"></param>
        /// <param name="closeDate"></param>
        /// <param name="reason">Incident closing reason</param>
        internal void CloseIncidents(List<KeyValuePair<IncidentOnOffPoco, bool>> incidentsToClose, DateTime closeDate, OnOffIncidentReason reason)
        {
            // One transaction covers all the closings, which are committed together before any is
            // queued for mail.
            DaoTransaction transaction = _daoFactory.CreateDaoTransaction();
            transaction.Begin();

            var daoIncidentOnOff = _daoFactory.CreateDaoOnlineOfflineIncident(transaction);

            // Collects the closed incidents that go on to the mail queue.
            List<IncidentOnOffPoco> incidentsForMail = new List<IncidentOnOffPoco>();

            Logger.GetLogger(this).Debug($"On/off monitoring - close {incidentsToClose.Count} incident(s). Reason : {reason}");

            foreach (var incident in incidentsToClose)
            {
                Logger.GetLogger(this).Debug($"On/off monitoring - close incident id : {incident.Key.Id}. Reason : {reason}.");

                // Each incident is reloaded by Id in this session, and the change is applied to
                // that tracked entity rather than to the object passed in.
                IncidentOnOffPoco incidentOnOffPoco = daoIncidentOnOff.Get(incident.Key.Id);

                // The agent is loaded because the time conversion and the Android check below read
                // it.
                if (!NHibernateUtil.IsInitialized(incidentOnOffPoco.Agent))
                    NHibernateUtil.Initialize(incidentOnOffPoco.Agent);

                // The device-local end time is derived from closeDate through
                // ConvertTimeToAgentTime for this agent.
                DateTime endDateOnDevice = OnOffMonitoringUtils.ConvertTimeToAgentTime(incidentOnOffPoco.Agent, closeDate);

                incidentOnOffPoco.Status = IncidentOnOffStatus.Closed;
                incidentOnOffPoco.EndDate = closeDate;
                incidentOnOffPoco.EndDateOnDevice = endDateOnDevice;
                incidentOnOffPoco.ClosingReason = reason;
                daoIncidentOnOff.SaveOrUpdate(incidentOnOffPoco);

                // The pair's bool says whether this closing should be mailed; Android agents are
                // excluded, and the rule is loaded because the mail build reads it after the
                // session closes.
                if (incident.Value && !incidentOnOffPoco.Agent.IsAndroid)
                {
                    if (!NHibernateUtil.IsInitialized(incidentOnOffPoco.OnOffRule))
                        NHibernateUtil.Initialize(incidentOnOffPoco.OnOffRule);

                    incidentsForMail.Add(incidentOnOffPoco);
                }
            }

            transaction.Commit();

            transaction.CloseSession();

            // Called even when no incident qualifies for mail; it still refreshes the UI and
            // starts the mail timer.
            AddClosedIncidents(incidentsForMail);
        }
    }
}
