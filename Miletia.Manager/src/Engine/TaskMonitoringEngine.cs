/*
 * Handles monitoring command responses that agents send back for monitoring rules.
 * MonitoringReceiptResponse checks that the agent, the rule and the rule's assignment to that
 * agent exist, then dispatches on the rule's alert type. Health and security rules first copy
 * reported values onto the agent entity and then go through ProcessAlert, as plain alert rules do.
 * ProcessAlert saves an alert, raises AlertReceivedEvent, and either opens a new incident (queuing
 * scenario and conformity actions on the transaction interceptor) or appends the alert to the
 * active one. Performance rules only store a performance alert. Every DAO comes from the one
 * DaoContext passed in, so all writes and queued actions share its transaction.
 */
using NHibernate;
using Miletia.Async;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Command;
using Miletia.Common.Conformity;
using Miletia.Common.Logging;
using Miletia.Common.Monitoring;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Interceptors;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.Trigger;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Event;
using Miletia.Manager.Conformity;
using Miletia.Manager.Engine.Interceptors;
using Miletia.Manager.Monitoring;
using Miletia.SchedulingEngine;
using System;
using System.Collections.Generic;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceSecurity;

namespace Miletia.Manager.Engine
{
    public class TaskMonitoringEngine
    {
        /// <summary>
        /// Supplied by the caller. Its Transaction.Interceptor receives the actions queued when an
        /// incident is opened.
        /// </summary>
        readonly DaoContext _daoContext;

        readonly DaoAgent _daoAgent;
        readonly DaoMonitoringRule _daoMonitoringRule;
        readonly DaoConditionTrigger _daoConditionTrigger;
        readonly DaoIncidentManagement _daoIncidentManagement;
        readonly DaoMonitoringRuleAlert _daoMonitoringRuleAlert;
        readonly DaoMonitoringRuleAssigned _daoMonitoringRuleAssigned;
        readonly DaoMonitoringRulePerfAlert _daoMonitoringRulePerfAlert;
        readonly AsyncRequestEngine _asyncEngine;

        public TaskMonitoringEngine(DaoContext daoContext)
        {
            _daoContext = daoContext;

            _daoAgent = _daoContext.Create<DaoAgent>();
            _daoMonitoringRule = _daoContext.Create<DaoMonitoringRule>();
            _daoConditionTrigger = _daoContext.Create<DaoConditionTrigger>();
            _daoIncidentManagement = _daoContext.Create<DaoIncidentManagement>();
            _daoMonitoringRuleAlert = _daoContext.Create<DaoMonitoringRuleAlert>();
            _daoMonitoringRuleAssigned = _daoContext.Create<DaoMonitoringRuleAssigned>();
            _daoMonitoringRulePerfAlert = _daoContext.Create<DaoMonitoringRulePerfAlert>();
            _asyncEngine = AsyncRequestEngine.Instance;
        }

        /// <summary>
        /// Throws for an empty agent id or a null response. Returns false when WebGuid is empty,
        /// the value is not a ModelMonitoring, or the agent, the rule (or a removed rule) or the
        /// assignment cannot be found.
        /// </summary>
        public bool MonitoringReceiptResponse(Guid agentIdentifier, CommandResponse commandResponse)
        {
            if (agentIdentifier == Guid.Empty) throw new ArgumentNullException("agentIdentifier");
            if (commandResponse == null) throw new ArgumentNullException("commandResponse");
            bool succeeded = false;

            if (commandResponse.WebGuid != Guid.Empty)
            {
                ModelMonitoring modelMonitoring = commandResponse.ResponseValue as ModelMonitoring;

                if (modelMonitoring!=null)
                {
                    var agent = _daoAgent.Get(agentIdentifier);
                    if (agent == null) return false;

                    var monitoringRule = _daoMonitoringRule.Get(modelMonitoring.MonitorRuleGuid);
                    if (monitoringRule == null || monitoringRule.Removed) return false;

                    var monitoringRuleAssigned = _daoMonitoringRuleAssigned.Get(agent, monitoringRule);
                    if (monitoringRuleAssigned == null) return false;

                    // Alert types not listed leave succeeded false. For health and security rules,
                    // values are copied onto the agent before the alert is processed.
                    switch (monitoringRule.TypeAlert)
                    {
                        case MonitorRuleTypeAlert.Health:
                                UpdateHealthValues(agent, modelMonitoring);
                                succeeded = ProcessAlert(agent, modelMonitoring, monitoringRule);
                            break;

                        case MonitorRuleTypeAlert.Security:
                                UpdateSecurityValues(agent, modelMonitoring);
                                succeeded = ProcessAlert(agent, modelMonitoring, monitoringRule);
                            break;

                        case MonitorRuleTypeAlert.Alert:
                            succeeded = ProcessAlert(agent, modelMonitoring, monitoringRule);
                            break;

                        case MonitorRuleTypeAlert.Performance:
                            succeeded = ProcessPerformance(agent, modelMonitoring, monitoringRule);
                            break;
                    }
                }
            }

            return succeeded;
        }

        /// <summary>
        /// Creates no incident and queues no interceptor actions. Returns true unless saving
        /// throws.
        /// </summary>
        bool ProcessPerformance(AgentPoco agent, ModelMonitoring modelMonitoring, MonitoringRulePoco monitoringRule)
        {

            MonitoringPerfAlertPoco monitoringPerfAlert = CreateMonitoringPerfAlert(modelMonitoring, agent, monitoringRule);

            _daoMonitoringRulePerfAlert.Save(monitoringPerfAlert);


            return true;
        }

        /// <summary>
        /// The alert is saved and the event raised before the try, so failures in those steps
        /// propagate to the caller. A failure while handling the incident is logged and yields
        /// false, after the alert has already been passed to Save.
        /// </summary>
        bool ProcessAlert(AgentPoco agent, ModelMonitoring modelMonitoring, MonitoringRulePoco monitoringRule)
        {
            bool succeeded = false;

            IList<MonitoringAlertResultPoco> monitoringAlertResultPocos = new List<MonitoringAlertResultPoco>();
            MonitoringAlertPoco monitoringAlert = CreateMonitoringAlert(agent, modelMonitoring, monitoringRule, monitoringAlertResultPocos);
            _daoMonitoringRuleAlert.Save(monitoringAlert);
            AlertReceivedEvent.ReceiveAlert(this, monitoringAlert);
            try
            {
                // Looks up the active incident for this agent and rule; null means a new incident
                // is opened below.
                var incidentManagement = _daoIncidentManagement.GetActiveForAgentAndRule(agent, monitoringRule);
                var engine = new MonitoringIncidentEngine(_daoContext);
                if (incidentManagement == null)
                {
                    // The new incident starts at the alert's server-side UTC DateAlert,
                    // unacknowledged, with status New and EndDate set to DateTime.MinValue.
                    incidentManagement = new IncidentManagementPoco
                    {
                        Ack = false,
                        Agent = agent,
                        EndDate = DateTime.MinValue,
                        MonitoringRule = monitoringRule,
                        StartDate = monitoringAlert.DateAlert,
                        Status = IncidentManagementStatus.New
                    };

                    engine.AddAlertToIncident(incidentManagement, monitoringAlert);

                    _daoIncidentManagement.Save(incidentManagement);

                    //Prepare scenario actions
                    NHibernateUtil.Initialize(incidentManagement.MonitoringRule.ConditionTriggers);
                    // Forces NHibernate to load the rule's associations and the agent while this
                    // session is open. The action queued below later works in its own DaoContext.
                    NHibernateUtil.Initialize(incidentManagement.MonitoringRule.GroupsGranted);
                    NHibernateUtil.Initialize(incidentManagement.MonitoringRule.Template);
                    NHibernateUtil.Initialize(incidentManagement.Agent);

                    // Automated Actions
                    var monitorData = new IncidentOpenedTriggerData
                    {
                        Incident = incidentManagement.Clone(),
                        Alert = monitoringAlert.Clone()
                    };

                    // Queued on the transaction's interceptor rather than run now. This happens
                    // only when an incident is opened, not when an alert joins an existing one.
                    IInterceptorAction actionInterceptor = new TriggeredScenarioInterceptorAction("IncidentOpened", monitorData);
                    _daoContext.Transaction.Interceptor.AddInterceptorAction(actionInterceptor);

                    // Conformity Actions
                    var filter = new ConformityEngineFilter();
                    filter.PropertyTypes.Add(ConformityPropertyType.Monitoring);

                    // Queues a compliance recheck of the Monitoring property for this agent under
                    // the same action name.
                    var conformityDataReceivedInterceptorAction =
                        new CompliancePropertiesInterceptorAction("IncidentOpened",
                                                                new[] { agent.Id },
                                                                new[] { ConformityPropertyType.Monitoring });

                    _daoContext.Transaction.Interceptor.AddInterceptorAction(conformityDataReceivedInterceptorAction);
                }
                else
                {
                    // An existing incident gets the alert appended and is updated, with no
                    // interceptor actions queued.
                    engine.AddAlertToIncident(incidentManagement, monitoringAlert);
                    _daoIncidentManagement.Update(incidentManagement);
                }
                succeeded = true;
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error(e);
            }

            return succeeded;
        }

        /// <summary>
        /// Reads only results whose property is "sys.dev.security" and whose condition trigger
        /// exists. The trigger's Params chooses which DeviceSecurity field receives the value, and
        /// an unlisted Params is ignored.
        /// </summary>
        void UpdateSecurityValues(AgentPoco agent, ModelMonitoring modelMonitoring)
        {
            foreach (var monAlertResult in modelMonitoring.ConditionResults)
            {
                if (monAlertResult.ConditionProperty == "sys.dev.security")
                {
                    ConditionTriggerPoco conditionTrigger = _daoConditionTrigger.Get(monAlertResult.ConditionTriggerGuid);
                    if (conditionTrigger != null)
                    {
                        var resultValueList = monAlertResult.Result as List<ResultValue>;
                        if (resultValueList != null)
                        {
                            // Only the first ResultValue is read, and an empty list makes the
                            // index throw. The boxed value is unboxed as
                            // WSC_SECURITY_PROVIDER_HEALTH.
                            var value = (WSC_SECURITY_PROVIDER_HEALTH)resultValueList[0].Value;

                            switch (conditionTrigger.Params)
                            {
                                case "Antivirus":
                                    agent.DeviceSecurity.Antivirus = value;
                                    break;

                                case "Antispyware":
                                    agent.DeviceSecurity.Antispyware = value;
                                    break;

                                case "AutoUpdate":
                                    agent.DeviceSecurity.AutoUpdate = value;
                                    break;

                                case "Firewall":
                                    agent.DeviceSecurity.Firewall = value;
                                    break;

                                case "InternetSettings":
                                    agent.DeviceSecurity.InternetSettings = value;
                                    break;

                                case "UACControl":
                                    agent.DeviceSecurity.UACControl = value;
                                    break;

                                case "WSCService":
                                    agent.DeviceSecurity.WSCService = value;
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike UpdateSecurityValues, this does not look up condition triggers; it matches on
        /// ConditionProperty alone, and unlisted properties are ignored.
        /// </summary>
        void UpdateHealthValues(AgentPoco agent, ModelMonitoring modelMonitoring)
        {
            foreach (var monitoringAlertResult in modelMonitoring.ConditionResults)
            {
                var resultValues = monitoringAlertResult.Result as List<ResultValue>;

                if (resultValues != null)
                {
                    // Only the first ResultValue is used, turned into a string for parsing. An
                    // empty list makes the index throw.
                    string value = resultValues[0].Value.ToString();
                    
                    switch (monitoringAlertResult.ConditionProperty)
                    {
                        case "perfram":

                            int ramUsage;
                            // The "%" is stripped before parsing, so "37%" gives 37. A value that
                            // is not a whole number, such as "37.5%", fails TryParse and stores 0.
                            int.TryParse(value.Replace("%", string.Empty), out ramUsage);

                            agent.DeviceHealth.AverageRamConsumption = ramUsage;
                            break;

                        case "perfcpu":

                            int cpuUsage;
                            int.TryParse(value.Replace("%", string.Empty), out cpuUsage);

                            agent.DeviceHealth.AverageCpuConsumption = cpuUsage;
                            break;

                        case "sys.partition.freespace":

                            int freeSpace;
                            int.TryParse(value.Replace("%", string.Empty), out freeSpace);

                            agent.DeviceHealth.AvailableFreeSpace = freeSpace;
                            break;
                        case "sys.diskdrive.health":

                            // The SMART status is stored as the raw string, without parsing.
                            agent.DeviceHealth.SmartStatus = value;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Convert ModelMonitoring to monitoring alert
        /// </summary>
        /// <param name="agent">Given agent</param>
        /// <param name="modelMonitoring">Given monitoring result</param>
        /// <param name="monitoringRule"></param>
        /// <param name="monitoringAlertResultPocos"></param>
        /// <returns></returns>
        MonitoringAlertPoco CreateMonitoringAlert(AgentPoco agent, ModelMonitoring modelMonitoring, MonitoringRulePoco monitoringRule, IList<MonitoringAlertResultPoco> monitoringAlertResultPocos)
        {
            //recupere les resultat de test

            foreach (var monAlertResult in modelMonitoring.ConditionResults)
            {
                // Results whose condition trigger guid is unknown are dropped. The list filled
                // here is the caller's list, which also becomes AlertResults.
                ConditionTriggerPoco conditionTrigger = _daoConditionTrigger.Get(monAlertResult.ConditionTriggerGuid);

                if (conditionTrigger != null)
                {
                    monitoringAlertResultPocos.Add(new MonitoringAlertResultPoco
                                                                {
                                                                    ConditionTrigger = conditionTrigger,
                                                                    Result = monAlertResult
                                                                });
                }
            }

            // The counter refresh is requested before ProcessAlert saves the alert this method
            // returns.
            _asyncEngine.RefreshMonitoringAlertCounter();

            // LocalDateAlert keeps the agent-reported time, while DateAlert is server UTC now.
            // ProcessAlert uses DateAlert as a new incident's StartDate.
            return new MonitoringAlertPoco
            {
                Agent = agent,
                MonitoringRule = monitoringRule,
                LocalDateAlert = modelMonitoring.DateAlert,
                DateAlert = DateTime.UtcNow,
                Ack = false,
                AlertResults = monitoringAlertResultPocos
            };
        }

        /// <summary>
        /// Unlike CreateMonitoringAlert, this takes DateAlert from the agent-reported time, sets no
        /// local date and requests no counter refresh. Unknown condition triggers are dropped in
        /// the same way.
        /// </summary>
        MonitoringPerfAlertPoco CreateMonitoringPerfAlert(ModelMonitoring modelMonitoring, AgentPoco agent, MonitoringRulePoco monitoringRulePoco)
        {
            IList<MonitoringPerfAlertResultPoco> monitoringPerfAlertResultPocos = new List<MonitoringPerfAlertResultPoco>();

            foreach (var monAlertResult in modelMonitoring.ConditionResults)
            {
                ConditionTriggerPoco conditionTrigger = _daoConditionTrigger.Get(monAlertResult.ConditionTriggerGuid);

                if (conditionTrigger != null)
                {
                    monitoringPerfAlertResultPocos.Add(new MonitoringPerfAlertResultPoco
                    {
                        ConditionTrigger = conditionTrigger,
                        Result = monAlertResult
                    });
                }
            }

            return new MonitoringPerfAlertPoco
            {
                Agent = agent,
                MonitoringRule = monitoringRulePoco,
                DateAlert = modelMonitoring.DateAlert,
                Ack = false,
                AlertResults = monitoringPerfAlertResultPocos
            };
        }
    }
}
