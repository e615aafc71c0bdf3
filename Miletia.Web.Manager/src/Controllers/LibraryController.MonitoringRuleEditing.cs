/*
 * Serves the monitoring-rule part of the library: two JSON grid sources and the create and edit
 * actions behind them. Both grid actions load the whole filtered rule set through a DAO with no
 * row limit. They filter it in memory, count the result, then cut out one page and map it to grid
 * models. Create and edit run inside an intercepted DaoContext. They build or update the rule and
 * its condition triggers, store a checksum and save the rule. They then pass rule snapshots to the
 * automatic policies engine, publish any returned commands, and save mail or GLPI recipes. Edit
 * also notifies the rule's assigned agents and refreshes the session's template lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;
using NHibernate;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Interceptors;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.Tools;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Monitoring;
using Miletia.ReportingEngine;
using Miletia.ReportingEngine.Builders;
using Miletia.SchedulingEngine;

namespace Miletia.Web.Manager.Controllers
{
    /// <summary>
    /// Controller to get or create data for the library grids
    /// </summary>
    public partial class LibraryController : WebController
    {

        /// <summary>
        /// Set up format for the alert when trigger rule matching one agent
        /// </summary>
        private string GetSecondPartExpression(string triggerProperty, object value, OperatorTrigger operatorTrigger)
        {
            // Delegates all formatting to ManagerCommon.FormatConditionTriggerResult, always
            // passing false as the last argument.
            return ManagerCommon.FormatConditionTriggerResult(triggerProperty, value, operatorTrigger, false);
        }

        #region <MonitoringRule>

        /// <summary>
        /// Define the datasource of the grid of the monitoring rules
        /// </summary>
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
        public JsonResult GetMonitoringRules(int page, int rows, string sidx, string sord, bool _search, object filters)
        {
            // Holds only the rows of the requested page, not the whole filtered set.
            IList<JsonMonitoringRuleModel> ruleJson = new List<JsonMonitoringRuleModel>();

            // Both DAOs share the controller's Transaction, so every read in this action happens
            // in one unit of work.
            var daoRule = daoFactory.CreateDaoMonitoringRule(Transaction);
            int totalRecords;
            var daoRuleAssigned = daoFactory.CreateDaoMonitoringRuleAssigned(Transaction);

            // The whole filtered set is fetched; paging is applied after the alert-type filter.
            // Page is 1-based: page 3 with 20 rows skips 40 results and takes the next 20.
            var requestLimit = new RequestLimit { NumberResults = int.MaxValue, StartResult = 0 };
            // Read-only is set before any entity is loaded, so the rows loaded for the grid are
            // treated as read-only.
            Transaction.DefaultReadOnly = true;

            // The filters object sent by the grid is parsed here; sidx and sord pass the sort
            // column and direction on to the DAO query.
            var jsonFilter = JsonFilter.GetJsonFilter(filters);
            // The out count filled here is overwritten just below, so the grid never sees it.
            IList<MonitoringRulePoco> rules = daoRule.GetAllNotRemoved(requestLimit, out totalRecords, sidx, sord, jsonFilter);

            // The DAO count is replaced by the number of incident rules in the whole filtered set.
            var incidentRules = rules.Where(m => m.TypeAlert == MonitorRuleTypeAlert.Incident).ToList();
            totalRecords = incidentRules.Count;

            foreach (var rule in incidentRules.Skip(rows * (page - 1)).Take(rows))
            {
                // Runs one count query for each displayed rule. The logged user is passed in, so
                // the device count can differ from one caller to another.
                int nbcomputers = daoRuleAssigned.CountAgents(LoggedUser, rule.Id);

                // The device count is sent as a string, while severity and frequency unit are sent
                // as the integer values of their enums.
                JsonMonitoringRuleModel modelrule = new JsonMonitoringRuleModel
                {
                    Id = rule.Id,
                    Name = rule.Name,
                    Enable = rule.Enabled,
                    DateStart = rule.DateStart,
                    Devices = String.Format("{0}", nbcomputers),
                    Severity = (int)rule.AlertLevel,
                    Frequency = rule.FrequencyValue,
                    Unit = (int)rule.FrequencyUnit
                };
                // A rule without a template gets an empty template name, so the grid always
                // receives a string.
                if (rule.Template != null)
                {
                    modelrule.TemplateName = rule.Template.Name;
                }
                else
                {
                    modelrule.TemplateName = "";
                }

                ruleJson.Add(modelrule);
            }
            // Total pages are rounded up: 45 records at 20 rows give 2.25, so 3 pages.
            int total = (int)Math.Ceiling((float)totalRecords / rows);

            // With no records there are 0 pages, and the page is reported as 0 to match.
            if (total == 0) { page = 0; }

            // The page and record counts go out as invariant-culture strings, so no
            // culture-specific digit grouping reaches the grid.
            var jsonResult = new JsonGrid
            {
                page = page.ToString(CultureInfo.InvariantCulture),
                records = totalRecords.ToString(CultureInfo.InvariantCulture),
                total = total,
                rows = ruleJson,
            };

            // MVC refuses JSON responses to GET requests unless AllowGet is passed.
            return Json(jsonResult, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Lists the rules that are not assigned to the agent shown in the single view.
        /// </summary>
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = "singleView_right")]
        public JsonResult GetMonitoringRulesForSingleViewNotOnAgent(int page, int rows, string sidx, string sord, bool _search, object filters)
        {
            return this.GetMonitoringRulesForSingle(page, rows, sidx, sord, _search, filters, true);
        }


        /// <summary>
        /// Lists the rules that are assigned to the agent shown in the single view.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "singleView_right")]
        public JsonResult GetMonitoringRulesForSingleView(int page, int rows, string sidx, string sord, bool _search, object filters)
        {
            return this.GetMonitoringRulesForSingle(page, rows, sidx, sord, _search, filters, false);
        }

        /// <summary>
        /// Define the datasource of the grid of the monitoring rules for the singleView tab
        /// </summary>
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = "singleView_right")]
        public JsonResult GetMonitoringRulesForSingle(int page, int rows, string sidx, string sord, bool _search, object filters, bool notOnAgent)
        {
            // Unlike the overall grid, this action returns rules of every alert type; Severity is
            // filled in only for incident rules.
            IList<JsonMonitoringRuleModelSingleView> ruleJson = new List<JsonMonitoringRuleModelSingleView>();

            var daoRule = daoFactory.CreateDaoMonitoringRule(Transaction);
            int totalRecords;
            // Every rule is fetched first so that the assignment filter can run in memory before
            // paging.
            var requestLimit = new RequestLimit { NumberResults = int.MaxValue, StartResult = 0 };
            Transaction.DefaultReadOnly = true;

            var jsonFilter = JsonFilter.GetJsonFilter(filters);
            // Uses a different DAO query from the overall grid, and the same JSON filter and sort.
            IList<MonitoringRulePoco> rules = daoRule.GetAllNotRemovedAndNotPerf(requestLimit, out totalRecords, sidx, sord, jsonFilter);
            // As in the overall grid, the count is rebuilt from the whole fetched set, here after
            // filtering by assignment, and paging is applied afterwards.
            totalRecords = 0;


            var daoRuleAssigned = daoFactory.CreateDaoMonitoringRuleAssigned(Transaction);
            // AgentIdentifier picks the agent whose single view is being shown; every assignment
            // and incident lookup below is made against it.
            var agent = daoFactory.CreateDaoAgent(Transaction).Get(AgentIdentifier);

            var daoIncident = daoFactory.CreateDaoIncidentManagement(Transaction);

            // A rule is kept when "has no assignment" equals notOnAgent. With notOnAgent true,
            // only unassigned rules stay; with false, only assigned ones. Each rule costs one
            // assignment lookup.
            var matchingRules = rules.Where(r => (daoRuleAssigned.Get(agent, r) == null) == notOnAgent).ToList();
            totalRecords = matchingRules.Count;

            foreach (var rule in matchingRules.Skip(rows * (page - 1)).Take(rows))
            {
                // The assignment is read again for each rule on the page, and the test below
                // repeats the selection made by the filter.
                MonitoringRuleAssignedPoco assignement = daoRuleAssigned.Get(agent, rule);

                if ((assignement != null && notOnAgent == false) || (assignement == null && notOnAgent == true))
                {
                    // Any active incident for this agent and rule marks the row with IsInIncident.
                    var incidentForRuleAndAgent = daoIncident.GetActiveForAgentAndRule(agent, rule);

                    bool isContainedInIncident = incidentForRuleAndAgent != null;

                    // AlertType and Severity use the enums' stored names, not their integer values
                    // as in the overall grid.
                    JsonMonitoringRuleModelSingleView modelrule = new JsonMonitoringRuleModelSingleView
                    {
                        Id = rule.Id,
                        Name = rule.Name,
                        Enable = rule.Enabled,
                        DateStart = rule.DateStart,
                        Severity = rule.TypeAlert == MonitorRuleTypeAlert.Incident ? rule.AlertLevel.StoredName() : string.Empty,
                        Guid = rule.Guid,
                        AlertType = rule.TypeAlert.StoredName(),
                        IsInIncident = isContainedInIncident
                    };
                    ruleJson.Add(modelrule);
                }
            }
            // Page count and the empty case follow the same rounding as the overall grid: 0
            // records gives 0 pages and page 0.
            int total = (int)Math.Ceiling((float)totalRecords / rows);

            if (total == 0) { page = 0; }

            var jsonResult = new JsonGrid
            {
                page = page.ToString(CultureInfo.InvariantCulture),
                records = totalRecords.ToString(CultureInfo.InvariantCulture),
                total = total,
                rows = ruleJson,
            };

            return Json(jsonResult, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Create a rule monitoring
        /// </summary>
        [HttpPost]
        [Authorize(Roles = "monitoring_right_manage")]
        public void CreateRuleMonitoring(JsonMonitoringRuleModel model)
        {
            // All reads and writes of the creation, including the recipes, go through this
            // context's transaction, which ends with the using block.
            using (var daoContext = DaoContext.CreateWithInterceptor())
            {
                // The interceptor action is registered on the transaction before any DAO is
                // created, so the queries of this context run with it.
                var interceptor = new QueryBuilderInterceptorAction("SaveMonitoringRule", QueryBuilderMonitoringRuleDetails.MonitoringRuleColumns, _asyncEngine);
                daoContext.Transaction.Interceptor.AddInterceptorAction(interceptor);

                var daoTemplate = daoContext.Create<DaoTemplate>();
                var daoGroup = daoContext.Create<DaoGroupManual>();

                // The template is looked up by the id sent in the model.
                var template = daoTemplate.Get(model.Template);

                // Rules created here always get the Incident alert type and a start date of the
                // current local time. The granted groups start as an empty list, filled below.
                var rule = new MonitoringRulePoco
                {
                    Guid = model.Guid,
                    Name = model.Name,
                    Enabled = model.Enable,
                    DateStart = System.DateTime.Now,
                    AlertLevel = (MonitorRuleAlertLevel)model.Severity,
                    FrequencyUnit = (MonitorRuleFrequencyUnit)model.Unit,
                    FrequencyValue = model.Frequency,
                    DeviceFailureFrequencyUnit = (MonitorRuleFrequencyUnit)model.UnitFailure,
                    DeviceFailureFrequencyValue = model.FrequencyFailure,
                    EvaluateOr = model.EvaluateOr,
                    TypeAlert = MonitorRuleTypeAlert.Incident,
                    Template = template,
                    GroupsGranted = new List<GroupManual>(),
                    GlpiOnOpening = model.GlpiOnOpening,
                    GlpiOnClosing = model.GlpiOnClosing
                };
                // When the model carries no groups, the rule is saved with the empty group list.
                if (model.GroupsGranted != null)
                {
                    //we get the groups array who are checked
                    string[] groupIdsOrder = ManagerCommon.getGroupsGrantedArray(model.GroupsGranted, this.LoggedUser, daoGroup.GetRootGroup());

                    // Fills rule.GroupsGranted in place from the ordered id array built from the
                    // checked groups, the logged user and the root group.
                    daoGroup.GetGroupsGranted(groupIdsOrder, rule.GroupsGranted);

                }

                // Each incoming trigger becomes a new POCO with a fresh Guid; model trigger ids
                // are not used on creation.
                foreach (var conditionTrigger in model.ConditionTriggers)
                {
                    var condTrigger = new ConditionTriggerPoco
                    {
                        Operator = ConditionTrigger.GetOperatorCorrespondant(conditionTrigger.Operator),
                        Params = conditionTrigger.Params,
                        Property = conditionTrigger.Property,
                        Value = conditionTrigger.Value,
                        Invert = conditionTrigger.Invert,
                        ScriptId = conditionTrigger.ScriptId,
                        Guid = System.Guid.NewGuid(),
                        CheckFrequency = conditionTrigger.Frequency,
                        FrequencyUnit = (MonitorRuleFrequencyUnit)conditionTrigger.FrequencyUnit,
                        NbOfCheckingTrigger = conditionTrigger.NbOfChecking
                    };
                    // Plugin handling runs on each new trigger before the checksum is taken, so
                    // any change it makes is part of the hash.
                    PluginTriggerManagement(condTrigger);
                    // A ScriptId of 0 means the trigger has no script, so no file is attached.
                    if (condTrigger.ScriptId != 0)
                    {
                        AttachFileToRule(condTrigger);
                    }
                    rule.ConditionTriggers.Add(condTrigger);
                }

                // The checksum is computed only after every trigger has been added, so it covers
                // the rule's final content at save time.
                rule.Md5Hash = Miletia.Common.Utils.Utils.Checksum(rule);


                var daoRule = daoContext.Create<DaoMonitoringRule>();
                // The rule is saved before the policies engine sees it, so the snapshot passed on
                // belongs to a saved rule.
                daoRule.SaveOrUpdate(rule);
                // Forces the lazily loaded group collection to load before Clone, so the cloned
                // snapshot carries the granted groups.
                NHibernateUtil.Initialize(rule.GroupsGranted);
                var data = new MonitoringRuleCreatedTriggerData()
                {
                    MonitoringRule = rule.Clone()
                };
                // The engine returns commands or null; commands are published only when present,
                // in the same transaction.
                var policiesCommands = AutomaticPoliciesEngine.PerformTriggerData(daoContext.Transaction, data, -1);
                if (policiesCommands != null)
                {
                    SchedulingEngine.Publisher.PublishPoliciesCommands(daoContext.Transaction, policiesCommands);
                }

                // The recipe DAO comes from the factory but is bound to this context's
                // transaction, so recipes are written alongside the rule.
                var daoRecipe = daoFactory.CreateDaoRecipe(daoContext.Transaction);
                // A mail recipe is written only when the flag is set and, inside the helper, at
                // least one recipient source is non-empty.
                if (model.APOnOpening)
                {
                    CreateRecipeForOpeningMailNotification(daoRecipe, rule, model);
                }

                if (model.APOnClosing)
                {
                    CreateRecipeForClosingMailNotification(daoRecipe, rule, model);
                }

                // GLPI recipes need only their flag; opening and closing are separate recipes with
                // their own trigger types.
                if (model.GlpiOnOpening)
                {
                    CreateRecipeForGlpi(daoRecipe, rule, TriggerType.OnMonitoringRuleOpened);
                }

                if (model.GlpiOnClosing)
                {
                    CreateRecipeForGlpi(daoRecipe, rule, TriggerType.OnMonitoringRuleClosed);
                }
            }
        }

        /// <summary>
        /// With the closing flag set but no mailing list, address or custom field given, no closing
        /// recipe is created.
        /// </summary>
        private void CreateRecipeForClosingMailNotification(DaoRecipe daoRecipe, MonitoringRulePoco rule, JsonMonitoringRuleModel model)
        {
            if ((model.APOnClosingMailingLists != null && model.APOnClosingMailingLists.Any())
                || (model.APOnClosingEmailAddresses != null && model.APOnClosingEmailAddresses.Any())
                || (model.APOnClosingCustomFields != null && model.APOnClosingCustomFields.Any()))
            {
                // Email addresses pass through SplitEmailAddresses before being stored; mailing
                // lists and custom fields are passed on as given.
                var mailParameters = new MailParameters()
                {
                    MailingLists = model.APOnClosingMailingLists,
                    EmailAddresses = ManagerCommon.SplitEmailAddresses(model.APOnClosingEmailAddresses),
                    CustomFields = model.APOnClosingCustomFields
                };
                CreateRecipeForMailNotification(daoRecipe, rule, TriggerType.OnMonitoringRuleClosed, mailParameters);
            }
        }

        /// <summary>
        /// The opening counterpart of the closing helper: the same three checks, tied to the
        /// OnMonitoringRuleOpened trigger.
        /// </summary>
        private void CreateRecipeForOpeningMailNotification(DaoRecipe daoRecipe, MonitoringRulePoco rule, JsonMonitoringRuleModel model)
        {
            if ((model.APOnOpeningMailingLists != null && model.APOnOpeningMailingLists.Any())
                || (model.APOnOpeningEmailAddresses != null && model.APOnOpeningEmailAddresses.Any())
                    || (model.APOnOpeningCustomFields != null && model.APOnOpeningCustomFields.Any()))
            {
                var mailParameters = new MailParameters()
                {
                    MailingLists = model.APOnOpeningMailingLists,
                    EmailAddresses = ManagerCommon.SplitEmailAddresses(model.APOnOpeningEmailAddresses),
                    CustomFields = model.APOnOpeningCustomFields
                };
                CreateRecipeForMailNotification(daoRecipe, rule, TriggerType.OnMonitoringRuleOpened, mailParameters);
            }
        }

        /// <summary>
        /// Builds the GLPI recipe for the given rule and trigger type and saves it through the
        /// caller's DAO.
        /// </summary>
        private void CreateRecipeForGlpi(DaoRecipe daoRecipe, MonitoringRulePoco rule, TriggerType triggerType)
        {
            RecipePoco poco = AutomaticPoliciesTools.CreateGlpiRecipeWithTypeAndRule(rule, triggerType);
            daoRecipe.Save(poco);
        }

        private static void CreateRecipeForMailNotification(DaoRecipe daoRecipe, MonitoringRulePoco rule, TriggerType triggerType, MailParameters mailParameters)
        {
            RecipePoco poco = AutomaticPoliciesTools.CreateEnableMailRecipeWithTypeAndRule(rule, triggerType, mailParameters);
            daoRecipe.Save(poco);
        }

        /// <summary>
        /// Follows the same pattern as the plain mail recipe, but builds it with
        /// CreateEnableMailWithAttachmentRecipe.
        /// </summary>
        private static void CreateRecipeForMailNotificationWithAttachments(DaoRecipe daoRecipe, MonitoringRulePoco rule, TriggerType triggerType, MailParameters mailParameters)
        {
            RecipePoco poco = AutomaticPoliciesTools.CreateEnableMailWithAttachmentRecipe(rule, triggerType, mailParameters);
            daoRecipe.Save(poco);
        }

        /// <summary>
        /// Edit a rule monitoring 
        /// </summary>
        [HttpPost]
        [Authorize(Roles = "monitoring_right_manage")]
        public JsonResult EditRuleMonitoring(JsonMonitoringRuleModel model)
        {
            // Stays false unless the task being edited in the session uses the old or new template
            // of this rule.
            bool redirect = false;

            using (var daoContext = DaoContext.CreateWithInterceptor())
            {
                var interceptor = new QueryBuilderInterceptorAction("UpdateMonitoringRule", QueryBuilderMonitoringRuleDetails.MonitoringRuleColumns, _asyncEngine);
                daoContext.Transaction.Interceptor.AddInterceptorAction(interceptor);

                var daoRule = daoContext.Create<DaoMonitoringRule>();
                var daoGroup = daoContext.Create<DaoGroupManual>();

                // The same interceptor and transaction setup as creation applies, under the action
                // name "UpdateMonitoringRule".
                var ruleToUpdate = daoRule.Get(model.Id);

                // Groups are loaded before cloning so the pre-edit snapshot handed to the policies
                // engine includes them.
                NHibernateUtil.Initialize(ruleToUpdate.GroupsGranted);
                var oldRule = ruleToUpdate.Clone();

                // The template is read from the pre-edit snapshot, so the session check below can
                // still see the template used before this edit.
                var oldTemplate = oldRule.Template;

                ruleToUpdate.Guid = model.Guid;
                ruleToUpdate.Name = model.Name;
                ruleToUpdate.Enabled = model.Enable;
                // Each edit resets the start date to the current local time.
                ruleToUpdate.DateStart = System.DateTime.Now;
                ruleToUpdate.AlertLevel = (MonitorRuleAlertLevel)model.Severity;
                ruleToUpdate.FrequencyUnit = (MonitorRuleFrequencyUnit)model.Unit;
                ruleToUpdate.FrequencyValue = model.Frequency;
                ruleToUpdate.DeviceFailureFrequencyUnit = (MonitorRuleFrequencyUnit)model.UnitFailure;
                ruleToUpdate.DeviceFailureFrequencyValue = model.FrequencyFailure;
                ruleToUpdate.EvaluateOr = model.EvaluateOr;
                ruleToUpdate.GlpiOnOpening = model.GlpiOnOpening;
                ruleToUpdate.GlpiOnClosing = model.GlpiOnClosing;
                // The group list is replaced, not merged: groups left unchecked are dropped, and a
                // null GroupsGranted leaves the rule with no groups.
                ruleToUpdate.GroupsGranted = new List<GroupManual>();
                if (model.GroupsGranted != null)
                {
                    //we get the groups array who are checked
                    string[] groupIdsOrder = ManagerCommon.getGroupsGrantedArray(model.GroupsGranted, this.LoggedUser, daoGroup.GetRootGroup());

                    daoGroup.GetGroupsGranted(groupIdsOrder, ruleToUpdate.GroupsGranted);

                }
                var daoTemplate = daoContext.Create<DaoTemplate>();
                var template = daoTemplate.Get(model.Template);
                ruleToUpdate.Template = template;

                // New triggers come with Id 0, so they never match an existing id here.
                var idsConditions = model.ConditionTriggers.Select(x => x.Id).ToList();

                // Iterates over a copy of the collection. Triggers missing from the model are
                // flagged Removed and stay in the collection rather than being deleted. Example:
                // stored triggers 5 and 7, model sends 5 and a new one, so 7 is flagged.
                foreach (var conditionTrigger in ruleToUpdate.ConditionTriggers.ToList())
                {
                    if (!idsConditions.Contains(conditionTrigger.Id))
                    {
                        conditionTrigger.Removed = true;
                    }
                }

                foreach (var conditionTrigger in model.ConditionTriggers)
                {
                    // Only triggers with Id 0 are built from the model; a stored trigger that the
                    // model still lists keeps the values it already has.
                    if (conditionTrigger.Id == 0)
                    {
                        var condTrigger = new ConditionTriggerPoco
                        {
                            Guid = Guid.NewGuid(),
                            Invert = conditionTrigger.Invert,
                            Operator = ConditionTrigger.GetOperatorCorrespondant(conditionTrigger.Operator),
                            Params = conditionTrigger.Params,
                            Property = conditionTrigger.Property,
                            Value = conditionTrigger.Value,
                            ScriptId = conditionTrigger.ScriptId,
                            NbOfCheckingTrigger = conditionTrigger.NbOfChecking,
                            CheckFrequency = conditionTrigger.Frequency,
                            FrequencyUnit = (MonitorRuleFrequencyUnit)conditionTrigger.FrequencyUnit
                        };
                        if (conditionTrigger.ScriptId != 0)
                        {
                            AttachFileToRule(condTrigger);
                        }
                        ruleToUpdate.ConditionTriggers.Add(condTrigger);
                    }
                }

                // Unlike creation, plugin handling runs on every trigger of the rule here,
                // including stored ones and those just flagged Removed.
                foreach (var conditionTrigger in ruleToUpdate.ConditionTriggers)
                {
                    PluginTriggerManagement(conditionTrigger);
                }

                // The hash is recomputed after the trigger changes and before saving, so it
                // matches the stored rule.
                ruleToUpdate.Md5Hash = Miletia.Common.Utils.Utils.Checksum(ruleToUpdate);

                // The group collection was replaced above, so it is loaded again before the
                // post-edit clone.
                NHibernateUtil.Initialize(ruleToUpdate.GroupsGranted);
                var triggerData = new MonitoringRuleChangedTriggerData()
                {
                    OldMonitoringRule = oldRule,
                    MonitoringRule = ruleToUpdate.Clone()
                };
                // The policies engine compares the old and new snapshots before the rule itself is
                // saved below; publishing runs in the same transaction.
                var policiesCommands = AutomaticPoliciesEngine.PerformTriggerData(daoContext.Transaction, triggerData, -1);
                if (policiesCommands != null)
                {
                    SchedulingEngine.Publisher.PublishPoliciesCommands(daoContext.Transaction, policiesCommands);
                }

                daoRule.SaveOrUpdate(ruleToUpdate);

                // Recipes are updated only after the rule is saved, so they refer to its final
                // state.
                SaveOrUpdateRecipeMailNotificationForOpenTrigger(ruleToUpdate, model);
                SaveOrUpdateRecipeMailNotificationForCloseTrigger(ruleToUpdate, model);

                SaveOrUpdateRecipeGlpi(ruleToUpdate, TriggerType.OnMonitoringRuleOpened, model.GlpiOnOpening);
                SaveOrUpdateRecipeGlpi(ruleToUpdate, TriggerType.OnMonitoringRuleClosed, model.GlpiOnClosing);

                var daoRuleAssigned = daoContext.Create<DaoMonitoringRuleAssigned>();

                // Only agents from the assignments returned by
                // GetAllFromRuleWithoutUnenrolledAndRemoved are sent the edited rule.
                var agents = daoRuleAssigned.GetAllFromRuleWithoutUnenrolledAndRemoved(ruleToUpdate).Select(x => x.Agent).ToList();
                var publisher = new PublisherMonitoring(daoContext.Transaction);
                publisher.PublishEditRule(agents, ruleToUpdate, this.LoggedUser);

                // If the session's current task was built from the old template, the lock is
                // recomputed: locked only while some rule still uses that template. Example:
                // moving the template's last rule elsewhere unlocks it.
                if (oldTemplate != null)
                {
                    if (this.DataSession.CurrentTaskWeb != null && this.DataSession.CurrentTaskWeb.TemplateSource != null
                        && this.DataSession.CurrentTaskWeb.TemplateSource.Id == oldTemplate.Id)
                    {

                        var rules = daoRule.GetAllFromTemplate(oldTemplate);

                        this.DataSession.TemplateLocked = (rules.Count > 0);
                        redirect = true;


                    }
                }

                // Repeats the check for the new template when it differs from the old one; if both
                // match, this result overwrites the one above.
                if (oldTemplate != template && template != null)
                {
                    if (this.DataSession.CurrentTaskWeb != null && this.DataSession.CurrentTaskWeb.TemplateSource != null
                        && this.DataSession.CurrentTaskWeb.TemplateSource.Id == template.Id)
                    {

                        var rules = daoRule.GetAllFromTemplate(template);

                        this.DataSession.TemplateLocked = (rules.Count > 0);
                        redirect = true;
                    }
                }
            }

            // The client uses the flag to decide whether to reload, because the session's template
            // lock may have changed.
            return Json(new { redirect = redirect }, JsonRequestBehavior.AllowGet);
        }

        #endregion
    }
}
