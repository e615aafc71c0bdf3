/*
 * Reacts to one agent going online or offline, or changing group, by closing its open on/off
 * incidents and opening incidents for triggered rules. ProcessOnOffChangeAsync reads the agent and
 * its open incidents in a read-only transaction. It queues the incidents to close and hands them
 * to the engine on a background task. When the agent is offline, it schedules one incident per
 * triggered rule that has no open incident, each after that rule's delay. RulesToProcess counts
 * the pending creations, and EndProcessor removes the agent's entry from the engine's
 * RunningStateChangeProcessors once none remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Miletia.Common.Logging;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.MonitoringEngine
{
    internal class StateChangeProcessorThread
    {
        private List<OnlineOfflineRulePoco> _rulesToProcess;
        /// <summary>
        /// Local-time form of the event time, set in ProcessSupportedAgent before any rule check or
        /// incident creation reads it.
        /// </summary>
        private DateTime _eventDateTimeOnAgent;
        /// <summary>
        /// Not readonly because ProcessOnOffChangeAsync loads the agent by the pulse's agent_Id
        /// when the caller passed none.
        /// </summary>
        private AgentPoco _agent;

        /// <summary>
        /// Centralized container for the numerous parameters needed by the engine
        /// </summary>
        public sealed class EventContext
        {
            public LastPulsePoco LastPulse { get; set; }
            public bool IsOnline { get; set; }
            public DateTime EventDateTime { get; set; }
            public GroupManual OldGroup { get; set; }
            public AgentPoco Agent { get; set; }
            public CancellationToken Token { get; set; }
            public OnOffIncidentReason Reason { get; set; }
        }
        private readonly DaoFactory _daoFactory;
        private readonly OnlineOfflineMonitoringEngine _engine;
        private readonly LastPulsePoco _lastPulse;
        private readonly bool _isOnline;
        private readonly GroupManual _oldGroup;
        private readonly DateTime _eventDateTimeUtc;
        private readonly CancellationToken _token;
        private readonly OnOffIncidentReason _reason;

        /// <summary>
        /// Incidents to close, each paired with whether to send a notification; AddIncidentsToClose
        /// keeps at most one entry per incident Id.
        /// </summary>
        private readonly List<KeyValuePair<IncidentOnOffPoco, bool>> _incidentToClose;

        /// <summary>
        /// Guards RulesToProcess, which delayed creation callbacks can change at the same time on
        /// different threads.
        /// </summary>
        private readonly object _rulesLock = new object();

        /// <summary>
        /// Rules that are still waiting for their incident to be created; the getter creates an
        /// empty list on first read.
        /// </summary>
        private List<OnlineOfflineRulePoco> RulesToProcess
        {
            get { return _rulesToProcess ?? (_rulesToProcess = new List<OnlineOfflineRulePoco>()); }
            set
            {
                _rulesToProcess = value;
                // Assigning runs EndProcessor, so an empty assignment releases the agent's
                // processor entry at once.
                EndProcessor();
            }
        }

        /// <summary>
        /// Packs the arguments into an EventContext and uses a new DaoFactory and the engine
        /// singleton.
        /// </summary>
        public StateChangeProcessorThread(LastPulsePoco lastPulse, bool isOnline, DateTime eventDateTime, GroupManual oldGroup, AgentPoco agent, CancellationToken token, OnOffIncidentReason reason)
            : this(new EventContext
            {
                LastPulse = lastPulse,
                IsOnline = isOnline,
                EventDateTime = eventDateTime,
                OldGroup = oldGroup,
                Agent = agent,
                Token = token,
                Reason = reason
            })
        {
        }

        /// <summary>
        /// daoFactory and engine are optional; when null, a new DaoFactory and
        /// OnlineOfflineMonitoringEngine.Instance are used.
        /// </summary>
        public StateChangeProcessorThread(EventContext context, DaoFactory daoFactory = null, OnlineOfflineMonitoringEngine engine = null)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            _oldGroup = context.OldGroup;
            _lastPulse = context.LastPulse;
            _isOnline = context.IsOnline;
            _eventDateTimeUtc = context.EventDateTime;
            _token = context.Token;
            _daoFactory = daoFactory ?? new DaoFactory();
            _engine = engine ?? OnlineOfflineMonitoringEngine.Instance;

            _incidentToClose = new List<KeyValuePair<IncidentOnOffPoco, bool>>();

            _agent = context.Agent;
            _reason = context.Reason;
        }

        /// <summary>
        /// Runs synchronously; only closing and creating incidents are handed off to tasks, which
        /// are not given this transaction.
        /// </summary>
        public void ProcessOnOffChangeAsync()
        {
            var transaction = _daoFactory.CreateDaoTransaction();
            transaction.IsReadOnly = true;
            transaction.Begin(false);
            var daoAgent = _daoFactory.CreateDaoAgent(transaction);

            if (_agent == null)
            {
                _agent = daoAgent.Get(_lastPulse.agent_Id);
            }

            if (_agent.IsAndroid)
            {
                CloseAndroidIncidents(transaction);
            }
            else
            {
                ProcessSupportedAgent(transaction, daoAgent);
            }

            transaction.Commit();
            transaction.CloseSession();
            // With no pending rules (online, Android or nothing triggered), this removes the
            // agent's processor entry; otherwise the last CreateIncident does it.
            EndProcessor();
        }

        private void CloseAndroidIncidents(DaoTransaction currentTransaction)
        {
            var existingIncidents = _daoFactory.CreateDaoOnlineOfflineIncident(currentTransaction).GetAllOpenByAgent(_agent);
            if (existingIncidents.Any())
            {
                // Android agents get every open incident closed right away without notification,
                // and no rules are checked.
                _engine.CloseIncidents(existingIncidents.Select(i => new KeyValuePair<IncidentOnOffPoco, bool>(i, false)).ToList(), _eventDateTimeUtc, _reason);
            }
        }

        private void ProcessSupportedAgent(DaoTransaction currentTransaction, Dao.Repository.Common.DaoAgent daoAgent)
        {
            _eventDateTimeOnAgent = OnOffMonitoringUtils.ConvertTimeToAgentTime(_agent, _eventDateTimeUtc);

            // Non-enrolled agents, standard-licence agents and the agent with this fixed
            // identifier are left untouched.
            if (!daoAgent.IsEnrolled(_agent.AgentIdentifier)
                || _agent.Licence == LicenseType.standard
                || _agent.AgentIdentifier == Guid.Parse("ffffffff-ffff-ffff-ffff-ffffffffffff"))
            {
                return;
            }

            var existingIncidents = _daoFactory.CreateDaoOnlineOfflineIncident(currentTransaction).GetAllOpenByAgent(_agent);
            QueueIncidentsToClose(existingIncidents);
            if (_incidentToClose.Any())
            {
                // Runs without waiting; the list is complete before the task starts, since queuing
                // finished above.
                Task.Run(() => _engine.CloseIncidents(_incidentToClose, _eventDateTimeUtc, _reason), _token);
            }

            if (!_isOnline)
            {
                ScheduleTriggeredRules(currentTransaction, existingIncidents);
            }
        }

        /// <summary>
        /// Online closes every open incident with notification. Otherwise it closes, without
        /// notification, incidents of the old group, all incidents when the agent has no group, and
        /// incidents whose rule group differs from the current group.
        /// </summary>
        private void QueueIncidentsToClose(IList<IncidentOnOffPoco> existingIncidents)
        {
            if (_isOnline && existingIncidents.Any())
            {
                // existingIncidents itself is passed, so AddIncidentsToClose empties it.
                AddIncidentsToClose(existingIncidents, true);
                return;
            }
            if (_oldGroup != null && existingIncidents.Any())
            {
                AddIncidentsToClose(existingIncidents.Where(i => i.OnOffRule.GroupId == _oldGroup.Id).ToList(), false);
            }
            if (_agent.Group == null && existingIncidents.Any())
            {
                // Passing existingIncidents itself empties it, so the next check finds nothing and
                // the current-group comparison never runs with a null group.
                AddIncidentsToClose(existingIncidents, false);
            }
            if (existingIncidents.Any(i => i.OnOffRule.GroupId != _agent.Group?.Id))
            {
                // Filtered copies are passed here, so existingIncidents keeps these entries, and
                // ScheduleTriggeredRules still sees them as open.
                AddIncidentsToClose(existingIncidents.Where(i => i.OnOffRule.GroupId != _agent.Group.Id).ToList(), false);
            }
        }

        private void ScheduleTriggeredRules(DaoTransaction currentTransaction, IList<IncidentOnOffPoco> existingIncidents)
        {
            var rules = GetTriggeredRules(currentTransaction, _agent, _eventDateTimeOnAgent);
            // Set before any scheduling so each CreateIncident finds its rule; rules that already
            // have an open incident are left out.
            RulesToProcess = rules.Where(rule => existingIncidents.All(i => i.OnOffRule.Id != rule.Id)).ToList();
            foreach (var rule in rules)
            {
                if (existingIncidents.All(i => i.OnOffRule.Id != rule.Id))
                {
                    ScheduleIncident(rule);
                }
            }
        }

        private void ScheduleIncident(OnlineOfflineRulePoco rule)
        {
            // AlertDelay is in minutes: with 5, the incident is created about five minutes later,
            // still dated at the original event time.
            if (rule.AlertDelay != 0)
            {
                Logger.GetLogger(this).Debug(string.Format("On/off monitoring - StateChangeProcessorThread - start delay before creating incident (delay: {0}, agentId: {1})", rule.AlertDelay, _agent?.AgentIdentifier));
                // The token is passed to both the delay and the continuation, so cancelling before
                // the delay ends stops the incident from being created.
                Task.Delay(TimeSpan.FromMinutes(rule.AlertDelay), _token).ContinueWith(task =>
                {
                    CreateIncident(rule, _agent, _eventDateTimeUtc, _eventDateTimeOnAgent);
                }, _token);
            }
            else
            {
                Logger.GetLogger(this).Debug(rule.AlertDelay != 0
                    ? string.Format("On/off monitoring - StateChangeProcessorThread - creating incident without delay because rule don't have a delay set (agentId: {0})", _agent?.AgentIdentifier)
                    : string.Format("On/off monitoring - StateChangeProcessorThread - creating incident without delay because the device has been offline for longer than the delay (agentId: {0})", _agent?.AgentIdentifier));
                Task.Run(() =>
                {
                    CreateIncident(rule, _agent, _eventDateTimeUtc, _eventDateTimeOnAgent);
                }, _token);
            }
        }

        /// <summary>
        /// Logs and removes the agent's entry only when no rule is pending; TryRemove makes
        /// repeated calls harmless.
        /// </summary>
        private void EndProcessor()
        {
            if (!RulesToProcess.Any())
            {
                Logger.GetLogger(this).Debug(_oldGroup != null
                    ? $"On/off monitoring - StateChangeProcessorThread - Constructor of processor for device group change (agentId : {_lastPulse.agent_Id})."
                    : $"On/off monitoring - StateChangeProcessorThread - Constructor of processor for device state change (new state : {(_isOnline ? "online" : "offline")}, agentId : {_lastPulse.agent_Id}).");
                CancellationTokenSource value;
                _engine.RunningStateChangeProcessors.TryRemove(_lastPulse.agent_Id, out value);
            }
        }

        /// <summary>
        /// Takes out the created rule and, when it was the last pending one, releases the
        /// processor. For example, with three triggered rules the entry is removed after the third
        /// creation.
        /// </summary>
        private void CreateIncident(OnlineOfflineRulePoco rule, AgentPoco agent, DateTime startDate, DateTime startDateOnDevice)
        {
            _engine.CreateIncident(rule, agent, startDate, startDateOnDevice, _reason);
            // The lock serialises removal and the emptiness check, so only a single callback can
            // see the list become empty.
            lock (_rulesLock)
            {
                RulesToProcess.Remove(RulesToProcess.First(r => r.Id == rule.Id));
                EndProcessor();
            }
        }

        /// <summary>
        /// Keeps enabled rules that have at least one period containing dateTime, which is the
        /// agent's local time.
        /// </summary>
        private IList<OnlineOfflineRulePoco> GetTriggeredRules(DaoTransaction transaction, AgentPoco agent, DateTime dateTime)
        {
            return _daoFactory.CreateDaoOnlineOfflineRule(transaction).GetRulesByAgent(agent)
                .Where(rule => rule.Enabled && rule.Periods.Any(p => OnOffMonitoringUtils.CheckIfInPeriod(p, dateTime))).ToList();
        }

        /// <summary>
        /// Adds each incident not yet queued (by Id) with the given flag, so an earlier flag wins
        /// on duplicates. Every processed incident is then removed from the passed list.
        /// </summary>
        private void AddIncidentsToClose(IList<IncidentOnOffPoco> incidents, bool sendNotification)
        {
            var toRemove = new List<IncidentOnOffPoco>();
            foreach (var incident in incidents)
            {
                if (_incidentToClose.All(i => i.Key.Id != incident.Id))
                {
                    _incidentToClose.Add(new KeyValuePair<IncidentOnOffPoco, bool>(incident, sendNotification));
                }
                toRemove.Add(incident);
            }

            foreach (var incidentOnOffPoco in toRemove)
            {
                incidents.Remove(incidentOnOffPoco);
            }
        }
    }
}
