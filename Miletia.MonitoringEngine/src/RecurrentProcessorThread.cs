/*
 * Runs one pass of on/off monitoring, either over every enabled rule (rule id 0) or over a single
 * rule that was just created or edited. ProcessAsync opens a read-only transaction, loads open
 * incidents, purges old closed ones, then checks each offline non-Android agent of each rule's
 * group and schedules incident creation, immediately or after the rule's alert delay. Open
 * incidents that no longer apply are passed to the engine to close. Pending creations are tracked
 * in IncidentsToCreate under _incidentsLock, and the processor removes itself from the engine's
 * RecurrentProcessors only once that list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Miletia.Common.Logging;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.MonitoringEngine
{
    internal class RecurrentProcessorThread
    {
        /// <summary>
        /// Rule/agent pairs whose incident creation is scheduled but not yet done; while it is
        /// non-empty the processor stays registered with the engine.
        /// </summary>
        private List<KeyValuePair<OnlineOfflineRulePoco, AgentPoco>> _incidentsToCreate;

        private List<KeyValuePair<OnlineOfflineRulePoco, AgentPoco>> IncidentsToCreate
        {
            get { return _incidentsToCreate ?? (_incidentsToCreate = new List<KeyValuePair<OnlineOfflineRulePoco, AgentPoco>>()); }
            set
            {
                _incidentsToCreate = value;
                EndProcessor();
            }
        }

        private readonly DaoFactory _daoFactory;
        private readonly OnlineOfflineMonitoringEngine _engine;
        private readonly DateTime _processDateTime;
        /// <summary>
        /// 0 means the periodic pass over all enabled rules, and any other value limits the pass to
        /// that rule.
        /// </summary>
        private readonly int _ruleId;
        /// <summary>
        /// Used in place of the stored rule's Enabled flag during a single-rule pass.
        /// </summary>
        private readonly bool _isRuleEnabled;
        private readonly CancellationToken _token;
        private readonly List<KeyValuePair<IncidentOnOffPoco, bool>> _incidentToClose;
        private readonly object _incidentsLock = new object();

        public RecurrentProcessorThread(DateTime processDateTime, CancellationToken token, int? ruleId = null, bool?
            isRuleEnabled = null, DaoFactory daoFactory = null, OnlineOfflineMonitoringEngine engine = null)
        {
            _processDateTime = processDateTime;
            _ruleId = ruleId ?? 0;
            _isRuleEnabled = isRuleEnabled ?? false;
            _daoFactory = daoFactory ?? new DaoFactory();
            _engine = engine ?? OnlineOfflineMonitoringEngine.Instance;
            _token = token;
            _incidentToClose = new List<KeyValuePair<IncidentOnOffPoco, bool>>();
        }

        public void ProcessAsync()
        {
            Logger.GetLogger(this).Debug(_ruleId != 0
                ? $"On/off monitoring - RecurrentProcessorThread - start of processor for rule creation/edition (ruleId : {_ruleId})."
                : "On/off monitoring - RecurrentProcessorThread - start of processor done every 15min.");

            var transaction = _daoFactory.CreateDaoTransaction();
            transaction.IsReadOnly = true;
            transaction.Begin(false);

            var daoOnlineOfflineRule = _daoFactory.CreateDaoOnlineOfflineRule(transaction);
            var daoAgent = _daoFactory.CreateDaoAgent(transaction);
            var daoOnlineOfflineIncident = _daoFactory.CreateDaoOnlineOfflineIncident(transaction);

            var openIncidents = _ruleId != 0
                ? daoOnlineOfflineIncident.GetAllOpenByRule(_ruleId)
                : daoOnlineOfflineIncident.GetAllOpen();

            // Old closed incidents are deleted through the same transaction that is committed at
            // the end.
            DeleteOldClosedIncidents(daoOnlineOfflineIncident);

            var rulesList = _ruleId == 0
                ? daoOnlineOfflineRule.GetAllEnabled()
                : new List<OnlineOfflineRulePoco> { daoOnlineOfflineRule.Get(_ruleId) };

            var daoLastPulse = _daoFactory.CreateDaoLastPulse(transaction);
            foreach (var rule in rulesList)
            {
                ProcessRule(rule, daoAgent, daoLastPulse, openIncidents);
            }

            foreach (var incident in openIncidents.Where(ShouldCloseIncident))
            {
                _incidentToClose.Add(new KeyValuePair<IncidentOnOffPoco, bool>(incident, false));
            }

            // Single-rule passes close incidents with reason RuleModified, and periodic passes use
            // ExceptionPeriod, which matches the reason used when creating incidents.
            if (_incidentToClose.Any())
            {
                _engine.CloseIncidents(_incidentToClose, _processDateTime, _ruleId != 0 ? OnOffIncidentReason.RuleModified : OnOffIncidentReason.ExceptionPeriod);
            }

            transaction.Commit();
            transaction.CloseSession();
            // If nothing was scheduled, this unregisters the processor at once; otherwise the last
            // CreateIncident call does it.
            EndProcessor();
        }

        private void DeleteOldClosedIncidents(DaoOnlineOfflineIncident daoOnlineOfflineIncident)
        {
            var incidents = daoOnlineOfflineIncident.GetAllOldClosed();

            if (incidents.Any())
            {
                Logger.GetLogger(this).Info($"On/off monitoring - RecurrentProcessorThread - delete old incidents closed since more than 30 days (incident nbr: {incidents.Count()})");
                foreach (var incident in incidents)
                {
                    daoOnlineOfflineIncident.Delete(incident);
                }
            }
        }

        /// <summary>
        /// This method processes all offline agents of the rule's group, Android agents excluded
        /// </summary>
        private void ProcessRule(OnlineOfflineRulePoco rule, DaoAgent daoAgent, DaoLastPulse daoLastPulse, IList<IncidentOnOffPoco> openIncidents)
        {
            // A disabled stored rule is still processed in a single-rule pass when _isRuleEnabled
            // is true (for example ruleId 7, isRuleEnabled true, rule.Enabled false).
            if (!rule.Enabled && (_ruleId == 0 || !_isRuleEnabled))
            {
                return;
            }

            var offlineAgents = daoAgent.GetByGroupIncludingChildGroup(rule.GroupId, 1, 0, out var _).Where(a => !a.IsAndroid && !a.IsOnline).ToList();
            foreach (var agent in offlineAgents)
            {
                ProcessOfflineAgent(rule, agent, daoLastPulse, openIncidents);
            }
        }

        /// <summary>
        /// Checks if the offline agent is in an offline period, nb online rules and if their
        /// is already an open incident for that rule
        /// </summary>
        private void ProcessOfflineAgent(OnlineOfflineRulePoco rule, AgentPoco agent, DaoLastPulse daoLastPulse, IList<IncidentOnOffPoco> openIncidents)
        {
            // The checks run from cheapest to most specific, and any one of them failing means no
            // incident for this agent: the pulse is still online, the agent's local time is
            // outside every period, or an open incident already exists.
            var lastPulse = daoLastPulse.Get(agent.Id);

            // this agent can be considered online so no need to check period and incidents
            if (lastPulse.IsOnline)
            {
                return;
            }

            var dateTimeOnAgent = OnOffMonitoringUtils.ConvertTimeToAgentTime(agent, _processDateTime);

            // agent is considered as offline, check if whether it is in an offline period or not
            if (!rule.Periods.Any(p => OnOffMonitoringUtils.CheckIfInPeriod(p, dateTimeOnAgent)))
            {
                return;
            }

            // check if there already an incident for this offline agent
            if (openIncidents.Any(i => i.OnOffRule.Id == rule.Id && i.Agent.Id == agent.Id))
            {
                return;
            }

            // no already open incident, create a new one
            lock (_incidentsLock)
            {
                IncidentsToCreate.Add(new KeyValuePair<OnlineOfflineRulePoco, AgentPoco>(rule, agent));
            }

            ScheduleIncident(rule, agent, dateTimeOnAgent, lastPulse);
        }

        private void ScheduleIncident(OnlineOfflineRulePoco rule, AgentPoco agent, DateTime dateTimeOnAgent, LastPulsePoco lastPulsePoco)
        {
            // The wait is the rule's delay minus the time already offline: with AlertDelay 10 and
            // a last pulse 4 minutes ago, creation runs after 6 minutes. A delay of 0, or one that
            // has already passed, creates the incident right away.
            var timeSinceLastPulse = DateTime.UtcNow - lastPulsePoco.LastPulse.ToUniversalTime();
            if (rule.AlertDelay != 0 && timeSinceLastPulse < TimeSpan.FromMinutes(rule.AlertDelay))
            {
                var delay = TimeSpan.FromMinutes(rule.AlertDelay) - timeSinceLastPulse;
                Logger.GetLogger(this).Debug($"On/off monitoring - RecurrentProcessorThread - start delay before creating incident (delay: {rule.AlertDelay}, agentId: {agent.AgentIdentifier})");
                // If _token is cancelled, the delay and its continuation are skipped and
                // CreateIncident does not run.
                Task.Delay(delay, _token).ContinueWith(task =>
                {
                    CreateIncident(rule, agent, dateTimeOnAgent);
                }, _token);
            }
            else
            {
                Task.Run(() => CreateIncident(rule, agent, dateTimeOnAgent), _token);
            }
        }

        private bool ShouldCloseIncident(IncidentOnOffPoco incident)
        {
            // Android agents are excluded from monitoring, so their open incidents are always
            // closed.
            if (incident.Agent.IsAndroid) return true;
            var dateTimeOnAgent = OnOffMonitoringUtils.ConvertTimeToAgentTime(incident.Agent, _processDateTime);
            var isEnabledRule = _ruleId == 0 ? incident.OnOffRule.Enabled : _isRuleEnabled;
            // close incident if agent is online or not in a period when is it disabled
            // or deleted the rule
            return incident.Agent.IsOnline || !isEnabledRule ||
                   !incident.OnOffRule.Periods.Any(p => OnOffMonitoringUtils.CheckIfInPeriod(p, dateTimeOnAgent));
        }

        private void CreateIncident(OnlineOfflineRulePoco rule, AgentPoco agent, DateTime startDateOnDevice)
        {
            _engine.CreateIncident(rule, agent, _processDateTime, startDateOnDevice, _ruleId != 0 ? OnOffIncidentReason.RuleModified : OnOffIncidentReason.ExceptionPeriod);
            // First throws if no pair matches; the pair was added in ProcessOfflineAgent before
            // this call was scheduled.
            lock (_incidentsLock)
            {
                IncidentsToCreate.Remove(IncidentsToCreate.First(i => i.Key.Id == rule.Id && i.Value.Id == agent.Id));
            }
            EndProcessor();
        }

        private void EndProcessor()
        {
            // Only the lock-protected check decides whether to unregister, so concurrent
            // CreateIncident calls can each reach this point, but only the one that finds the list
            // empty continues.
            lock (_incidentsLock)
            {
                if (IncidentsToCreate.Any()) return;
            }
            Logger.GetLogger(this).Debug(_ruleId != 0
                ? $"On/off monitoring - RecurrentProcessorThread - end of processor for rule creation/edition (ruleId : {_ruleId})."
                : "On/off monitoring - RecurrentProcessorThread - end of processor done every 15min.");
            // TryRemove tolerates a missing key, so repeated calls after the list empties cause no
            // harm.
            _engine.RecurrentProcessors.TryRemove(_ruleId, out _);
        }
    }
}
