/*
 * Runs automation recipes in response to trigger events and returns the commands their actions
 * produce. PerformTriggerData runs either every enabled recipe for the event's trigger type or one
 * given recipe. For each recipe the engine first checks scope with IsInScope, which may narrow or
 * clear the agents in the trigger data. It then asks the recipe's trigger settings whether a run
 * is needed, filters the triggered agents through the recipe's condition groups, and finally runs
 * the recipe's actions. Recipe runs started through PerformTriggerAsync execute on the thread
 * pool, each with its own transaction and its own clone of the trigger data, and each records the
 * recipe's run statistics before acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Manager.AutomaticPolicies.Conditions;
using Miletia.Manager.AutomaticPolicies.Tools;
using Miletia.Manager.AutomaticPolicies.Trigger;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Conformity;
using Miletia.Async;
using Miletia.Common.Conformity;
using Miletia.Manager.Conformity.Models;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Common.Manager;

namespace Miletia.Manager.AutomaticPolicies
{
    /// <summary>
    /// Instances are created only inside PerformTriggerData, one per call, so the DAO factory and
    /// logger are not shared between calls.
    /// </summary>
    public class AutomaticPoliciesEngine
    {
        /// <summary>
        /// Process-wide switch read on each PerformTriggerData call; when false the call returns
        /// null without creating an engine or touching the database.
        /// </summary>
        public static bool AllowPerformingTriggerData = true;

        private readonly ILogger _logger;
        private readonly DaoFactory daoFactory;
        /// <summary>
        /// Shared singleton used, once a recipe's run statistics are committed, to refresh that
        /// recipe's automation.
        /// </summary>
        private readonly AsyncRequestEngine _asyncRequestEngine;

        private AutomaticPoliciesEngine()
        {
            _logger = Logger.GetLogger(this);
            daoFactory = new DaoFactory();
            _asyncRequestEngine = AsyncRequestEngine.Instance;
        }

        /// <summary>
        /// With recipeId -1 (the default) all matching recipes run, using the caller's transaction
        /// to find them. Any other id runs only that recipe on its own transaction and blocks until
        /// it finishes. Returns null when disabled, when triggerData is null, when no recipe
        /// matches, or when an exception escapes, which is logged rather than rethrown.
        /// </summary>
        public static CommandPoco[] PerformTriggerData<T>(DaoTransaction transaction, T triggerData, int recipeId = -1)
            where T : class, ITriggerData
        {
            if (triggerData == null || !AllowPerformingTriggerData)
            {
                return null;
            }

            var apEngine = new AutomaticPoliciesEngine();

            try
            {
                // -1 is the only value routed to the all-recipes path; 0 or other negative ids
                // reach PerformTriggerAsync, which returns a null result for them.
                if (recipeId == -1)
                {
                    return apEngine.PerformTrigger(transaction, triggerData);
                }
                var apEngineTask = apEngine.PerformTriggerAsync(triggerData, recipeId);
                // Errors inside the task body are caught there and come back as a null result
                // rather than as an exception from Wait.
                apEngineTask.Wait();
                return apEngineTask.Result;
            }
            catch (Exception e)
            {
                Logger.GetLogger(apEngine).Error(string.Format("An error occured while processing a {0} trigger", triggerData.TriggerType.StoredName()), e);
            }
            return null;
        }

        /// <summary>
        /// Runs one recipe on a thread-pool task with its own transaction, separate from any caller
        /// transaction. recipeName is used only for logging until the stored recipe's name replaces
        /// it.
        /// </summary>
        private Task<CommandPoco[]> PerformTriggerAsync<T>(T triggerData, int recipeId, string recipeName = null)
            where T : class, ITriggerData
        {
            if (triggerData == null || recipeId <= 0)
            {
                return Task.FromResult<CommandPoco[]>(null);
            }
            if (string.IsNullOrWhiteSpace(recipeName))
            {
                recipeName = string.Format("Unnamed#{0}", recipeId);
            }

            // Each run gets its own copy because IsInScope and the condition checks rewrite the
            // agent lists and Agent field of the trigger data; without it, recipes started in
            // parallel by PerformTrigger would see each other's edits. The log lines below still
            // read the original.
            T clone = Utils.Clone(triggerData);

            // Names the worker thread after the trigger type and recipe id; recipe 12, for
            // instance, gives a name ending in Scenario_12.
            var threadName = string.Format("Perform{0}Scenario_{1}", triggerData.TriggerType.StoredName(), recipeId);
            return Task.Run(
                () =>
                {
                    Utils.SetThreadName(threadName);

                    var transaction = this.daoFactory.CreateDaoTransaction();
                    try
                    {
                        transaction.Begin(false);

                        DaoRecipe daoRecipe = this.daoFactory.CreateDaoRecipe(transaction);
                        RecipePoco recipePoco = daoRecipe.GetRecipeFromId(recipeId);
                        // A recipe that no longer exists is skipped with a null result and nothing
                        // logged.
                        if (recipePoco == null)
                        {
                            return null;
                        }

                        recipeName = string.IsNullOrWhiteSpace(recipePoco.Name) ? string.Format("Unamed#{0}", recipePoco.Id) : recipePoco.Name;
                        _logger.Info(string.Format("Starting scenario \"{0}\" triggered by {1} event", recipeName, triggerData.TriggerType.StoredName()));

                        // The run count and date are committed in their own transaction before any
                        // action runs, so they stay recorded even if the actions below throw.
                        recipePoco.LastRunningDate = DateTime.UtcNow;
                        recipePoco.TotalRunCount++;
                        daoRecipe.Update(recipePoco);
                        transaction.Commit();

                        // Update lastRunningDate of recipe
                        this._asyncRequestEngine.RefreshAutomations(new int[] { recipePoco.Id });

                        // A second transaction on the same session carries the actual run; the
                        // session is closed in the finally block whatever happens.
                        transaction.Begin(false);
                        // The clone is stamped with the recipe's id and hidden flag, so the
                        // actions run for this recipe receive them; the caller's object is left
                        // unstamped.
                        clone.RecipeId = recipePoco.Id;
                        clone.Hidden = recipePoco.Hidden;
                        CommandPoco[] commandPocos = this.PerformTrigger(transaction, recipePoco, clone);
                        transaction.Commit();
                        _logger.Info(string.Format("[SUCCESS] Scenario \"{0}\" triggered by {1} event has been successfully completed", recipeName, triggerData.TriggerType.StoredName()));
                        return commandPocos;
                    }
                    catch (Exception ex)
                    {
                        // Any failure, including one in the first commit, is logged with the
                        // best-known recipe name and becomes a null result, so one failing recipe
                        // does not fault Task.WhenAll for the others.
                        _logger.Error(string.Format("[FAILURE] Unable to perform scenario \"{0}\" triggered by {1} event", recipeName, triggerData.TriggerType.StoredName()), ex);
                        return null;
                    }
                    finally
                    {
                        transaction.CloseSession();
                    }
                });
        }

        /// <summary>
        /// Task notifications build one synthetic mail recipe and run it inline on the caller's
        /// transaction. Every other trigger uses that transaction only to load the enabled recipes
        /// of its type, then runs each recipe in parallel on its own transaction.
        /// </summary>
        private CommandPoco[] PerformTrigger<T>(DaoTransaction transaction, T triggerData)
                where T : class, ITriggerData
        {
            if (triggerData is ITaskTriggerNotification)
            {
                var recipe = AutomaticPoliciesTools.CreateEnableMailRecipeWithTypeAndTask(triggerData);
                if (recipe == null)
                {
                    return null;
                }
                return this.PerformTrigger(transaction, recipe, triggerData);
            }
            IList<RecipePoco> recipes = this.daoFactory.CreateDaoRecipe(transaction).GetAllEnableWithTriggerType(triggerData.TriggerType);
            if (!recipes.Any())
            {
                return null;
            }
            // One task per recipe, all started before any is awaited, so the recipes run
            // concurrently.
            Task<CommandPoco[]>[] tasks = new Task<CommandPoco[]>[recipes.Count];
            for (int i = 0; i < recipes.Count; i++)
            {
                RecipePoco recipePoco = recipes[i];
                tasks[i] = this.PerformTriggerAsync(triggerData, recipePoco.Id, recipePoco.Name);
            }
            Task<CommandPoco[][]> task = Task.WhenAll(tasks);
            task.Wait();
            // Recipes that failed or did not act return null and are dropped, and the rest are
            // flattened. With recipes present but none acting the result is an empty array, not
            // null. For example, [null, [c1], [c2, c3]] becomes [c1, c2, c3].
            return task.Result.Where(x => x != null).SelectMany(x => x).ToArray();
        }

        /// <summary>
        /// Runs one recipe against one trigger: scope check, trigger-specific IsRunNeeded, agent
        /// condition filtering, then actions. Returns null when no run is needed or no action
        /// branch applies.
        /// </summary>
        private CommandPoco[] PerformTrigger<T>(DaoTransaction transaction, RecipePoco recipe, T triggerData)
            where T : class, ITriggerData
        {
            CommandPoco[] commandPocos = null;

            // Must come before the dispatch below. IsInScope may narrow the AgentsList of
            // MultipleAgentChangedTriggerData or null out AgentChangedTriggerData.Agent, and the
            // agent lists collected next read those changed values.
            bool isHardwareInScope = IsInScope(transaction, recipe, triggerData);

            bool canBePerform = false;
            // Agents this trigger concerns. The condition checks remove entries from it, and for
            // multi-agent triggers it is written back as the trigger's agent list.
            List<AgentPoco> listOfAgentTriggered = new List<AgentPoco>();
            if (triggerData is AgentInGroupTriggerData)
            {
                var agentInGroupTriggerData = triggerData as AgentInGroupTriggerData;
                // IsRunNeeded receives the local by ref, so the agents read on the next line come
                // from whatever object it leaves there.
                canBePerform = ((ITriggerSettings<AgentInGroupTriggerData>)recipe.TriggerSetting.Settings).IsRunNeeded(transaction, ref agentInGroupTriggerData);
                listOfAgentTriggered.AddRange(agentInGroupTriggerData.AgentsList);
            }
            else if (triggerData is AgentChangedTriggerData || triggerData is MultipleAgentChangedTriggerData)
            {
                canBePerform = ((ITriggerSettings<AgentChangedTriggerData, MultipleAgentChangedTriggerData>)recipe.TriggerSetting.Settings).IsRunNeeded(transaction, ref triggerData);
                var agentChangedTriggerData = triggerData as AgentChangedTriggerData;
                if (agentChangedTriggerData != null)
                {
                    listOfAgentTriggered.Add(agentChangedTriggerData.Agent);
                }
                else
                {
                    var multipleAgentChangedTriggerData = triggerData as MultipleAgentChangedTriggerData;
                    if (multipleAgentChangedTriggerData != null)
                    {
                        listOfAgentTriggered.AddRange(multipleAgentChangedTriggerData.AgentsList);
                    }
                }
            }
            else if (triggerData is IIncidentTriggerData)
            {
                // Incident triggers add no agents, so the condition check further down is skipped
                // for them.
                canBePerform = ((ITriggerSettings<IIncidentTriggerData, IIncidentTriggerData>)recipe.TriggerSetting.Settings).IsRunNeeded(transaction, ref triggerData);
            }
            else if (triggerData is OnOffTriggerData)
            {
                var onOffTriggerData = triggerData as OnOffTriggerData;
                var onOffTrigger = recipe.TriggerSetting.Settings as OnOffTrigger;
                // A recipe whose settings are not an OnOffTrigger leaves canBePerform false.
                if (onOffTrigger != null)
                {
                    canBePerform = onOffTrigger.IsRunNeeded(transaction, ref onOffTriggerData);
                }
            }
            else if (triggerData is ITaskTriggerNotification)
            {
                // Each case casts both the recipe settings and the data to the matching task
                // trigger pair; a task trigger type not listed here leaves canBePerform false.
                switch (triggerData.TriggerType)
                {
                    case TriggerType.TASK_IN_SUCCESS:
                        var taskSucceededTrigger = recipe.TriggerSetting.Settings as TaskSucceededTrigger;
                        var taskSucceededTriggerData = triggerData as TaskSucceededTriggerData;
                        canBePerform = taskSucceededTrigger.IsRunNeeded(transaction, ref taskSucceededTriggerData);
                        break;
                    case TriggerType.TASK_IN_FAILURE:
                        var taskFailedTrigger = recipe.TriggerSetting.Settings as TaskFailedTrigger;
                        var taskFailedTriggerData = triggerData as TaskFailedTriggerData;
                        canBePerform = taskFailedTrigger.IsRunNeeded(transaction, ref taskFailedTriggerData);
                        break;
                    case TriggerType.TASK_IN_PROGRESS_WITH_FAILED:
                        var taskInProgressWithFailedTrigger = recipe.TriggerSetting.Settings as TaskInProgressWithFailedTrigger;
                        var taskInProgressWithFailedData = triggerData as TaskInProgressWithFailedData;
                        canBePerform = taskInProgressWithFailedTrigger.IsRunNeeded(transaction, ref taskInProgressWithFailedData);
                        break;
                    case TriggerType.TASK_OBSOLETE:
                        var taskObsoleteTrigger = recipe.TriggerSetting.Settings as TaskObsoleteTrigger;
                        var taskObsoleteTriggerData = triggerData as TaskObsoleteTriggerData;
                        canBePerform = taskObsoleteTrigger.IsRunNeeded(transaction, ref taskObsoleteTriggerData);
                        break;
                    case TriggerType.TASK_UNPERSISTED:
                        var taskUnpersistedTrigger = recipe.TriggerSetting.Settings as TaskUnpersistedTrigger;
                        var taskUnpersistedTriggerData = triggerData as TaskUnpersistedTriggerData;
                        canBePerform = taskUnpersistedTrigger.IsRunNeeded(transaction, ref taskUnpersistedTriggerData);
                        break;
                    case TriggerType.TASK_UNPERSISTED_FAILED:
                        var taskUnpersistedFailedTrigger = recipe.TriggerSetting.Settings as TaskUnpersistedFailedTrigger;
                        var taskUnpersistedFailedTriggerData = triggerData as TaskUnpersistedFailedTriggerData;
                        canBePerform = taskUnpersistedFailedTrigger.IsRunNeeded(transaction, ref taskUnpersistedFailedTriggerData);
                        break;
                    case TriggerType.TASK_READY_TO_RETRY:
                        var taskResumeTrigger = recipe.TriggerSetting.Settings as TaskResumeTrigger;
                        var taskResumeTriggerData = triggerData as TaskResumeTriggerData;
                        canBePerform = taskResumeTrigger.IsRunNeeded(transaction, ref taskResumeTriggerData);
                        break;
                    case TriggerType.TASK_STOPPED:
                        var taskStoppedTrigger = recipe.TriggerSetting.Settings as TaskStoppedTrigger;
                        var taskStoppedTriggerData = triggerData as TaskStoppedTriggerData;
                        canBePerform = taskStoppedTrigger.IsRunNeeded(transaction, ref taskStoppedTriggerData);
                        break;
                }
            }
            else
            {
                canBePerform = ((ITriggerSettings<T>)recipe.TriggerSetting.Settings).IsRunNeeded(transaction, ref triggerData);
                // Hello and enrolled events are the only ones in this branch that contribute an
                // agent to the condition check.
                if (triggerData is AgentHelloTriggerData ||
                    triggerData is AgentEnrolledTriggerData)
                {
                    listOfAgentTriggered.Add((triggerData as IAgentTriggerData).Agent);
                }
            }

            // Conditions apply only when there are in-scope agents to test; triggers without
            // agents keep canBePerform as IsRunNeeded set it. For example, if three agents are in
            // scope and two pass, AgentsList becomes those two and the actions see only them.
            if (canBePerform && isHardwareInScope && listOfAgentTriggered.Count > 0)
            {
                // Overwrites canBePerform, setting it false when the conditions removed every
                // agent.
                canBePerform = this.CheckAllRecipeConditions(transaction, recipe, listOfAgentTriggered);
                var multipleAgentChangedTriggerData = triggerData as MultipleAgentChangedTriggerData;
                if (multipleAgentChangedTriggerData != null)
                {
                    multipleAgentChangedTriggerData.AgentsList = listOfAgentTriggered;
                }
                else
                {
                    var agentInGroupTriggerData = triggerData as AgentInGroupTriggerData;
                    if (agentInGroupTriggerData != null)
                    {
                        agentInGroupTriggerData.AgentsList = listOfAgentTriggered;
                    }
                }
            }

            if (canBePerform)
            {
                var arrayCommandPoco = new List<CommandPoco>();
                // Actions run only when the trigger is in scope. The exceptions are task
                // notifications, which use the single ActionSetting, and a monitoring rule's own
                // recipes (GetRecipesForTriggerTypeAndRule: its GLPI and mail notifications), which
                // act on the incidents of that rule; IsInScope never returns true for either.
                if (isHardwareInScope || IsRuleRecipe(recipe, triggerData))
                {
                    // Every configured action runs in order on the current transaction, and each
                    // returned command is collected, null ones included.
                    foreach (var trigActSettingsPoco in recipe.ActionsSetting)
                    {
                        var actionSettings = (IActionSettings)trigActSettingsPoco.Settings;
                        arrayCommandPoco.Add(actionSettings.RunAction(recipe, triggerData, transaction));
                    }
                    commandPocos = arrayCommandPoco.ToArray();
                }
                else if (triggerData is ITaskTriggerNotification)
                {
                    // Task notifications, never in scope, run the single ActionSetting instead of
                    // the ActionsSetting list.
                    var actionSettings = (IActionSettings)recipe.ActionSetting.Settings;
                    arrayCommandPoco.Add(actionSettings.RunAction(recipe, triggerData, transaction));
                    commandPocos = arrayCommandPoco.ToArray();
                }
            }

            return commandPocos;
        }

        /// <summary>
        /// True only when the recipe's trigger is an IncidentTrigger bound to a monitoring rule and
        /// the incident in the trigger data belongs to that same rule; any missing link in either
        /// chain gives false.
        /// </summary>
        private static bool IsRuleRecipe(RecipePoco recipe, ITriggerData triggerData)
        {
            var rule = (recipe.TriggerSetting?.Settings as IncidentTrigger)?.MonitoringRule;
            return rule != null && (triggerData as IIncidentTriggerData)?.Incident?.MonitoringRule?.Id == rule.Id;
        }

        /// <summary>
        /// Condition groups are OR-ed, so an agent is removed only if it fails every group, while
        /// all conditions within a group must hold. Modifies the passed list in place and returns
        /// whether any triggered agent is left.
        /// </summary>
        private bool CheckAllRecipeConditions(DaoTransaction transaction, RecipePoco recipe, List<AgentPoco> listOfAgentTriggered)
        {
            using (var context = DaoContext.Create(this.daoFactory, transaction))
            {
                // Groups are visited smallest first; the order does not change which agents are
                // removed, only how soon the loop can stop.
                IOrderedEnumerable<IGrouping<int, IConditionSettings>> conditionGroups =
                    recipe.ConditionSetting.Select(x => x.Settings as IConditionSettings).ToList().GroupBy(x => x.ConditionGroupId).OrderBy(x => x.Count());

                IList<int> intersectCommonIds = new List<int>();

                foreach (var conditionGroup in conditionGroups)
                {
                    // The group check returns the ids of the agents that fail that group.
                    IList<int> agentId = this.CheckOneGroupOfRecipeConditions(transaction, recipe, conditionGroup.ToList(), listOfAgentTriggered, context);
                    // If every agent passes some group, no agent fails all groups, so nobody is
                    // removed.
                    if (agentId.Count() == 0)
                    {
                        intersectCommonIds.Clear();
                        break;
                    }

                    if (intersectCommonIds.Count == 0)
                    {
                        intersectCommonIds = agentId;
                    }
                    else
                    {
                        // Example: agents 1, 2 and 3; group A fails {1,2} and group B fails {2,3}.
                        // The intersection is {2}, so only agent 2 is dropped and agents 1 and 3
                        // remain.
                        intersectCommonIds = intersectCommonIds.Intersect(agentId).ToList();
                        // An empty intersection means each agent passes at least one group, so the
                        // loop stops with nothing to remove.
                        if (intersectCommonIds.Count == 0)
                        {
                            break;
                        }
                    }
                }

                // A recipe without conditions has no groups, so this list stays empty and every
                // agent is kept.
                foreach (var agentId in intersectCommonIds)
                {
                    var listIndex = listOfAgentTriggered.FindIndex(x => x.Id == agentId);
                    if (listIndex > -1)
                    {
                        listOfAgentTriggered.RemoveAt(listIndex);
                    }
                }
                return listOfAgentTriggered.Count > 0;
            }
        }

        //retourne les agents qui ne respectent pas les conditions 
        private IList<int> CheckOneGroupOfRecipeConditions(DaoTransaction transaction, RecipePoco recipe, List<IConditionSettings> list, List<AgentPoco> listOfAgentTriggered, DaoContext context)
        {
            // Conditions in the group are AND-ed per agent, and once one fails the later ones for
            // that agent are not evaluated. An empty group fails no agent.
            IList<int> listBadAgentIds = new List<int>();

            var daoAgent = context.Create<DaoAgent>();
            foreach (var triggeredAgent in listOfAgentTriggered)
            {
                // The agent is reloaded by id in this transaction. The monitoring and inventory
                // checks use this reloaded copy, while the configuration check uses only the id.
                AgentPoco agent = daoAgent.Get(triggeredAgent.Id);

                bool result = true;

                foreach (var item in list) 
                {
                    if (result && item is AutomaticPolicyConditionItem)
                    {
                        AutomaticPolicyConditionItem automaticPolicyConditionItem = item as AutomaticPolicyConditionItem;
                        switch (automaticPolicyConditionItem.Type)
                        {
                            case ConditionType.CONFIGURATION:
                                var rulePropertyId = automaticPolicyConditionItem.ItemId;
                                var conformityResults = ConformityDataManager.Instance.GetResultsForDevice(rulePropertyId, triggeredAgent.Id);
                                switch (automaticPolicyConditionItem.Value)
                                {
                                    case ConditionValue.CONFORM:
                                        // CONFORM needs at least one result and every result true.
                                        // A null or empty result set, a missing result value or
                                        // any false result makes the condition fail.
                                        result &= (conformityResults != null && conformityResults.Count > 0 && conformityResults.All(x => x.Result.HasValue && x.Result.Value));
                                        break;
                                    case ConditionValue.NOT_CONFORM:
                                        // NOT_CONFORM is the mirror case, requiring at least one
                                        // result and all of them false, so mixed results satisfy
                                        // neither value.
                                        result &= (conformityResults != null && conformityResults.Count > 0 && conformityResults.All(x => x.Result.HasValue && !x.Result.Value));
                                        break;
                                    default:
                                        // Any other value for a configuration condition fails it.
                                        result = false;
                                        break;
                                }
                                break;
                            case ConditionType.MONITORING:
                                var monitoringRuleId = automaticPolicyConditionItem.ItemId;
                                var daoRuleAssignation = context.Create<DaoMonitoringRuleAssigned>();
                                var daoAlertManagement = context.Create<DaoIncidentManagement>();
                                switch (automaticPolicyConditionItem.Value)
                                {
                                    case ConditionValue.ASSIGNED:
                                        result &= daoRuleAssignation.CheckIfAgentHasRule(agent, monitoringRuleId);
                                        break;
                                    case ConditionValue.NOT_ASSIGNED:
                                        result &= !daoRuleAssignation.CheckIfAgentHasRule(agent, monitoringRuleId);
                                        break;

                                    case ConditionValue.NOT_IN_FAILURE:
                                        // No active incident for this agent and rule counts as not
                                        // in failure.
                                        result &= (daoAlertManagement.GetActiveForAgentAndRule(agent, monitoringRuleId) == null);
                                        break;

                                    case ConditionValue.IN_FAILURE:
                                        result &= (daoAlertManagement.GetActiveForAgentAndRule(agent, monitoringRuleId) != null);
                                        break;
                                    default:
                                        result = false;
                                        break;
                                }
                                break;
                            // An unrecognised condition type leaves result unchanged, so it
                            // passes.
                            default:
                                break;
                        }
                    }

                    // Inventory conditions store their enum fields as strings. int.Parse throws
                    // FormatException on a non-numeric field, and that exception propagates out of
                    // the recipe run.
                    if (result && item is AutomaticPolicyConditionInventory)
                    {
                        AutomaticPolicyConditionInventory apcInventory = item as AutomaticPolicyConditionInventory;
                       ConformityPropertyPoco conformityPropertyPoco = new ConformityPropertyPoco()
                        {
                            Comparator = (ConformityOperatorType)int.Parse(apcInventory.conformityProperty.Comparator),
                            Property = apcInventory.conformityProperty.Property,
                            PropertyType = (ConformityPropertyType)int.Parse(apcInventory.conformityProperty.PropertyType),
                            Type = apcInventory.conformityProperty.Type,
                            UnitType = (ConformityUnitType)int.Parse(apcInventory.conformityProperty.UnitType),
                            Value = apcInventory.conformityProperty.Value,
                            ValueType = (ConformityValueType) int.Parse(apcInventory.conformityProperty.ValueType)
                        };
                       // The property is evaluated against the reloaded agent on the context's
                       // transaction.
                       result &=  ConformityEngine.Instance.CalculateConformityPropertyResult(conformityPropertyPoco, agent, context.Transaction).Result;
                    }
                }
                if(!result)
                {
                    listBadAgentIds.Add(triggeredAgent.Id);
                }
            }

            return listBadAgentIds;
        }

        /// <summary>
        /// Returns whether the recipe's scope covers this trigger and, for group triggers, trims
        /// the trigger data to the in-scope agents. Trigger types not listed here, such as
        /// incidents, on/off and task notifications, give false.
        /// </summary>
        private bool IsInScope(DaoTransaction transaction, RecipePoco recipe, ITriggerData triggerData)
        {
            bool result = false;

            var groupDao = this.daoFactory.CreateDaoGroupManual(transaction);
            this.daoFactory.CreateDaoAgent(transaction);
            switch (triggerData.TriggerType)
            {
                // Test, command, scenario, inventory and AgentInGroup triggers count as in scope
                // without any group lookup.
                case TriggerType.SPEEDTEST:
                case TriggerType.UPHTTP:
                case TriggerType.FTPTEST:
                case TriggerType.NATIVGOOGLE:
                case TriggerType.TRACEROUTE:
                case TriggerType.TTL:

                case TriggerType.CREATE_COMMAND:
                case TriggerType.GO_COMMAND:
                case TriggerType.RUN_SCENARIO:
                case TriggerType.REMOVE_ENABLE_MAIL:
                case TriggerType.INVENTORY_AVAILABLE:
                // AgentInGroupTrigger.IsRunNeeded checks the target group against the watched
                // group or the recipe's scope.
                case TriggerType.AgentInGroup:
                    result = true;
                    break;
                case TriggerType.GROUP:
                    if (triggerData is MultipleAgentChangedTriggerData)
                    {
                        var multipleAgentChangedTriggerData = triggerData as MultipleAgentChangedTriggerData;
                        // A null or empty agent list leaves the result false.
                        if (multipleAgentChangedTriggerData.AgentsList != null && multipleAgentChangedTriggerData.AgentsList.Count > 0)
                        {
                            // Any TargetGroupId other than -2 is checked as a whole group; -2
                            // switches to checking each agent one by one.
                            if (multipleAgentChangedTriggerData.TargetGroupId != -2)
                            {
                                result = ScopeUtils.IsGroupInScope(multipleAgentChangedTriggerData.TargetGroupId, recipe, groupDao);
                            }
                            else
                            {
                                // The list is replaced by its in-scope subset only when that
                                // subset is non-empty; otherwise it is left as is and the result
                                // stays false. For example, agents 4, 7 and 9 with only 7 in scope
                                // leave AgentsList = [7].
                                var multipleAgentChangedTriggerDataList = multipleAgentChangedTriggerData.AgentsList.Where(x => ScopeUtils.IsAgentInScope(x, recipe, groupDao)).ToList();
                                if (multipleAgentChangedTriggerDataList.Count > 0)
                                {
                                    result = true;
                                    multipleAgentChangedTriggerData.AgentsList = multipleAgentChangedTriggerDataList;
                                }
                            }
                        }
                    }
                    else if (triggerData is AgentChangedTriggerData)
                    {
                        var agentChangedTriggerData = triggerData as AgentChangedTriggerData;
                        result = ScopeUtils.IsAgentInScope(agentChangedTriggerData.Agent, recipe, groupDao);
                        if (!result)
                        {
                            // An out-of-scope agent is cleared from the data; PerformTrigger still
                            // adds the null to its agent list but skips the conditions because
                            // scope is false.
                            agentChangedTriggerData.Agent = null;
                        }
                    }
                    break;

                case TriggerType.AGENT_HELLO:
                case TriggerType.AGENT_ENROLLED:
                    if (triggerData is IAgentTriggerData)
                    {
                        var agentTriggerData = triggerData as IAgentTriggerData;
                        result = ScopeUtils.IsAgentInScope(agentTriggerData.Agent, recipe, groupDao);
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Returns the first recipe of the type bound to the rule, or null when there is none.
        /// </summary>
        public static RecipePoco GetRecipeForTriggerTypeAndRule(DaoRecipe daoRecipe, MonitoringRulePoco rulePoco, TriggerType triggerType)
        {
            IList<RecipePoco> recipePocos = GetRecipesForTriggerTypeAndRule(daoRecipe, rulePoco, triggerType);
            if (recipePocos == null)
            {
                return null;
            }
            return recipePocos.FirstOrDefault();
        }

        /// <summary>
        /// Keeps only the recipes whose IncidentTrigger points at the given rule and returns an
        /// empty list, never null, when none match. The cast expects every recipe of the type to
        /// carry IncidentTrigger settings.
        /// </summary>
        public static IList<RecipePoco> GetRecipesForTriggerTypeAndRule(DaoRecipe daoRecipe, MonitoringRulePoco rulePoco, TriggerType triggerType)
        {
            IList<RecipePoco> recipePocos = new List<RecipePoco>();

            IList<RecipePoco> existingRecipe = daoRecipe.GetExistingRecipesForTriggerType(triggerType);
            if (existingRecipe != null && existingRecipe.Any())
            {
                recipePocos = existingRecipe.Where(r => ((IncidentTrigger)r.TriggerSetting.Settings).MonitoringRule.Id == rulePoco.Id).ToList();
            }
            return recipePocos;
        }

        /// <summary>
        /// Applies the same rule filter to recipes also matched by name. It returns null when the
        /// DAO finds no recipe, and an empty list when recipes exist but none belongs to the rule.
        /// </summary>
        public static IList<RecipePoco> GetRecipeForTriggerTypeAndRuleAndName(DaoRecipe daoRecipe, MonitoringRulePoco rulePoco, TriggerType triggerType, string recipeName)
        {
            IList<RecipePoco> recipePocos = null;

            IList<RecipePoco> existingRecipe = daoRecipe.GetExistingRecipesForTriggerTypeAndName(triggerType, recipeName);
            if (existingRecipe != null && existingRecipe.Any())
            {
                recipePocos = existingRecipe.Where(r => ((IncidentTrigger)r.TriggerSetting.Settings).MonitoringRule.Id == rulePoco.Id).ToList();
            }
            return recipePocos;
        }
    }
}
