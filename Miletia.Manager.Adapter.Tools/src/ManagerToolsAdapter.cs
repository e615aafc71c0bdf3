/*
 * Runs manager-side commands for one adapter: sending a mail, publishing a template's task or a
 * list of raw commands to agents, deploying or removing a monitoring rule, and moving agents into
 * a manual group. Do checks the runtime type of the command, passes it to a private handler, and
 * turns any escaping exception into a ModelError. Each handler opens its own DAO transaction or
 * contexts. The agent-moving path can build a chain of sub-groups from property expressions,
 * rewrites each agent's group and its seven group-level links, and then fires the automatic
 * policies. Group changes end with refresh requests to the shared async request engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Miletia.Async;
using Miletia.BaseConfiguration.Models;
using Miletia.Common.Adapter;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Command;
using Miletia.Common.Commands.Monitoring;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Adapter;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Conformity;
using Miletia.Manager.Monitoring;
using Miletia.Manager.Commands;
using Miletia.Common.Agent;
using Miletia.Common.Commands;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using CommonMonitoring = Miletia.Common.Monitoring;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.SchedulingEngine;

namespace Miletia.Manager.Adapter.Tools
{
    /// <summary>
    /// Adapter that answers manager commands through Do; the attributes give it a fixed Guid and
    /// list Windows and Unix as its compatible platforms.
    /// </summary>
    [Guid("A4EE4841-C988-44ef-8503-808181C54498")]
    [Miletia.Common.Utils.CompatiblePlatforms(PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows, PlatformID.Unix)]
    public class ManagerToolsAdapter : IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        /// <summary>
        /// Used only by Do's finally block, to log error models on their way out.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Interface with agent Service Wcf.
        /// </summary>
        public IExecutor AgentService { get; private set; }

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ManagerToolsAdapter"/> from the agent service wcf.
        /// </summary>
        /// <param name="agentService">Wcf agent service.</param>
        public ManagerToolsAdapter(IExecutor agentService)
        {
            // The async engine is the shared singleton; group moves ask it to refresh groups and
            // devices after their changes.
            _logger = Logger.GetLogger(this);
            AgentService = agentService;
            _asyncEngine = AsyncRequestEngine.Instance;
        }

        #endregion

        #region Implementation of IAdapter

        /// <summary>
        /// Always return <c>true</c>.
        /// </summary>
        public bool IsAvailable()
        {
            return true;
        }

        /// <summary>
        /// The main method of the adapter. Executes a manager command
        /// </summary>
        /// <param name="command">The command to execute.</param>
        /// <returns>
        /// <para>A <see cref="IModel"/> containing the data requested by the command, or</para>
        /// <para>A <see cref="IModelError"/> if an error occured while processing the command.</para></returns>
        public IModel Do(ICommand<IModelCommand> command)
        {
            // Declared outside the try so the finally block can inspect whatever the chosen branch
            // stored here.
            IModel result = null;
            try
            {
                // Type patterns are tested in order and null is matched first, so a null command
                // never reaches command.GetType() in the default branch.
                switch (command)
                {
                    case null:
                        var modelError = new ModelError { MessageNumber = 22020097, Message = "The command passed to the ManagerToolsAdapter is null." };
                        result = modelError;
                        return modelError;
                    case MailSendCommand cmd:
                        // MailSend gets only the model; the other handlers get the whole command
                        // and read its Model themselves.
                        return result = MailSend(cmd.Model);
                    case PlayTemplateCommand cmd:
                        return result = PlayTemplate(cmd);
                    case PlayCommandOnAgentCommand cmd:
                        return result = PlayCommandOnAgent(cmd);
                    case DeployRuleCommand cmd:
                        return result = DeployRule(cmd);
                    case MoveGroupCommand cmd:
                        return result = MoveGroup(cmd);
                    default:
                        // The runtime type name goes both into MessageParams and into the readable
                        // message, so the error can be localised or shown as it is.
                        string commandType = command.GetType().Name;
                        return new ModelError { MessageNumber = 22020098, MessageParams = new[] { commandType }, Message = $"The command type `{commandType}` is not supported by ManagerToolsAdapter." };
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes a handler becomes an error model carrying the full
                // exception text, so callers always get a model back and never a throw.
                var modelError = new ModelError { MessageNumber = 22020099, MessageParams = new[] { $"{ex}" }, Message = $"An error occured while processing command in ManagerToolsAdapter: {ex}" };
                result = modelError;
                return modelError;
            }
            finally
            {
                // Runs after the return value is chosen. Any branch that stored an IModelError in
                // result, including an error model returned by a handler, is logged here; a null
                // result from a failed handler is not logged by this block.
                if (result is IModelError err1)
                {
                    _logger.Error(Utils.FormatMessage(err1));
                }
            }
        }

        /// <summary>
        /// Loads the monitoring rule, turns it into a single MonitorRule wrapped in an Add or
        /// Delete monitoring command, packs that into a task and publishes it to the targeted
        /// agents that are in the rule's scope and whose assignment needs to change. It returns the
        /// command model on success, null after an exception, and an error model when the model is
        /// null.
        /// </summary>
        private IModel DeployRule(DeployRuleCommand command)
        {
            IModel result = null;
            if (command.Model != null)
            {
                DaoTransaction daoTransaction = null;
                try
                {
                    var daoFactory = new DaoFactory();
                    daoTransaction = daoFactory.CreateDaoTransaction();
                    // The transaction is started before any DAO is created from it, so every read
                    // and the final publish share one session.
                    daoTransaction.Begin(false);

                    DaoMonitoringRule daoMonitoringRule = daoFactory.CreateDaoMonitoringRule(daoTransaction);
                    // If no rule has this id, the member access on ruleDb that follows throws, and
                    // the catch below turns that into a null result.
                    MonitoringRulePoco ruleDb = daoMonitoringRule.Get(command.Model.RuleId);

                    var monitorRules = new List<CommonMonitoring.MonitorRule>();

                    Task task = null;
                    // A rule without a template deploys with a null Task. Otherwise the template's
                    // task is built and taken out of its persistence form by the manager adapter,
                    // inside the same transaction.
                    if (ruleDb.Template != null)
                    {
                        TaskPoco taskPoco = ManagerCommon.GetTaskFromTemplate(ruleDb.Template);
                        task = AdapterFactory.GetManagerAdapter(daoTransaction).Extract<Task>(taskPoco);
                    }

                    IList<ConditionTrigger> conditionTriggers = new List<ConditionTrigger>();
                    // Condition triggers flagged Removed are left out, so agents only receive the
                    // conditions still in force.
                    foreach (ConditionTriggerPoco poco in ruleDb.ConditionTriggers.Where(x => !x.Removed))
                    {
                        var conditionTrigger = new ConditionTrigger
                        {
                            Guid = poco.Guid,
                            OperatorTrigger = poco.Operator,
                            ParamsTrigger = poco.Params,
                            PropertyTrigger = poco.Property,
                            ValueTrigger = poco.Value,
                            InvertTrigger = poco.Invert,
                            ScriptIdTrigger = poco.ScriptId,
                            NbOfCheckingTrigger = poco.NbOfCheckingTrigger,
                            FrequencyUnit = poco.FrequencyUnit,
                            CheckFrequency = poco.CheckFrequency,
                            PluginName = poco.PluginName,
                            PluginAction = poco.PluginAction,
                        };

                        conditionTriggers.Add(conditionTrigger);
                    }

                    // The monitoring command always carries exactly this one rule.
                    monitorRules.Add(new CommonMonitoring.MonitorRule
                    {
                        Name = ruleDb.Name,
                        Enable = ruleDb.Enabled,
                        Guid = ruleDb.Guid,
                        ConditionTriggers = conditionTriggers,
                        Task = task,
                        TypeAlert = ruleDb.TypeAlert,
                        CheckFrequency = ruleDb.FrequencyValue,
                        FrequencyUnit = ruleDb.FrequencyUnit,
                        Md5Hash = ruleDb.Md5Hash,
                        EvaluateOr = ruleDb.EvaluateOr
                    });



                    // RemoveCommand picks Delete; otherwise the rule is sent as Add.
                    MonitoringRuleCommand monitoringCommand = new MonitoringRuleCommand
                    {
                        Model = new MonitoringRuleModel
                        {
                            Actions = command.Model.RemoveCommand ? MonitoringRuleActions.Delete : MonitoringRuleActions.Add,
                            MonitorRules = monitorRules
                        }
                    };
                    // A fresh WebGuid is reused below as the CommandPoco Guid, so the stored
                    // command record and the command inside it share one identifier.
                    monitoringCommand.WebGuid = Guid.NewGuid();


                    // The command object itself is stored as the binary payload, and its full type
                    // name is kept beside it.
                    CommandPoco commandPoco = new CommandPoco()
                    {
                        BinaryCommand = monitoringCommand,
                        Guid = monitoringCommand.WebGuid,
                        CommandType = monitoringCommand.GetType().ToString()
                    };

                    TaskPoco ruleTask = new TaskPoco();
                    // Plugin command and plugin script alerts make the wrapping task hidden; any
                    // other alert type leaves Hidden at the default of a new TaskPoco.
                    if (monitoringCommand.Model.MonitorRules.Any(x => x.TypeAlert == MonitorRuleTypeAlert.PluginCommand ||
                                                                x.TypeAlert == MonitorRuleTypeAlert.PluginScript))
                    {
                        ruleTask.Hidden = true;
                    }

                    ruleTask.Commands.Add(commandPoco);


                    DaoAgent daoAgent = daoFactory.CreateDaoAgent(daoTransaction);
                    DaoMonitoringRuleAssigned daoMonitoringRuleAssigned = daoFactory.CreateDaoMonitoringRuleAssigned(daoTransaction);
                    DaoGroupManual daoGroup = daoFactory.CreateDaoGroupManual(daoTransaction);

                    // Only agents named in To are looked up; a null list skips publishing
                    // entirely.
                    IList<AgentPoco> agentsPoco = daoAgent.GetAll(command.Model.To);
                    var agentList = new List<AgentPoco>();

                    if (agentsPoco != null)
                    {
                        // Agents outside the rule's scope are dropped. Of those left, a removal
                        // goes only to agents that already have the rule, and an add only to
                        // agents that lack it; the two tests are exact opposites, so no agent is
                        // added twice. Example: a removal where three agents are in scope and only
                        // one holds the rule publishes to that one agent.
                        foreach (var agent in agentsPoco.Where(x =>
                            ScopeUtils.IsAgentInScope(x, ruleDb, daoGroup)))
                        {
                            if (command.Model.RemoveCommand && daoMonitoringRuleAssigned.CheckIfAgentHasRule(agent,
                                command.Model.RuleId))
                            {
                                agentList.Add(agent);
                            }

                            if (!command.Model.RemoveCommand && !daoMonitoringRuleAssigned.CheckIfAgentHasRule(
                                agent,
                                command.Model.RuleId))
                            {
                                agentList.Add(agent);
                            }

                        }
                    }

                    // With no agent to change, nothing is published, yet the call still counts as
                    // a success below.
                    if (agentList.Count > 0)
                    {
                        Publisher.PublishPoliciesTask(ruleTask, agentList, daoTransaction, command.Model.RecipeId);
                    }

                    result = command.Model;

                }
                catch (Exception e)
                {
                    // Failures return null, not an error model, and are logged here instead.
                    result = null;
                    Logger.GetLogger(this).Error("Unable to play command : PlayTemplateCommand ", e);
                }
                finally
                {
                    // Publishing commits and closes the session; with no agent to change, or after
                    // a failure, it is closed here and the uncommitted transaction goes with it.
                    daoTransaction?.CloseSession();
                }
            }
            else
            {
                // A command without a model gets an error model and never opens a transaction.
                result = new ModelError { MessageNumber = 12587010, Message = "The command passed in parameters is null" };
            }

            return result;
        }

        /// <summary>
        /// Moves the target agents either straight into the given group or, when tree settings are
        /// given, into a chain of sub-groups built under it. Depth is checked before anything is
        /// written. Group and device refreshes are requested on every path, including failures and
        /// a null model.
        /// </summary>
        private IModel MoveGroup(MoveGroupCommand command)
        {
            IModel result = null;
            if (command.Model != null)
            {
                try
                {
                    // Returns the settings unchanged when they pass, or throws a
                    // LocalizedException when the resulting tree would be too deep.
                    IList<ActAgentToManualSettings> validatedSettings = ValidateGroupTreeDepth(command.Model.Settings, command.Model.GroupId);
                    // Null or empty settings mean a plain move into GroupId with no sub-groups.
                    if (validatedSettings != null && validatedSettings.Any())
                    {
                        FillGroupWithChild(command.Model.To, command.Model.GroupId, validatedSettings, 0);
                    }
                    else
                    {
                        MoveAgentsAndUpdateConformity(command.Model.To, command.Model.GroupId);
                    }

                    result = command.Model;
                }
                catch (LocalizedException modelEx)
                {
                    // Localized failures, such as the depth check, come back as an error model
                    // that Do will log; any other exception gives null.
                    result = new ModelError { MessageNumber = 22020099, Message = modelEx.Message };
                    Logger.GetLogger(this).Error("Unable to play command : MoveGroupCommand ", modelEx);
                }
                catch (Exception e)
                {
                    result = null;
                    Logger.GetLogger(this).Error("Unable to play command : MoveGroupCommand ", e);
                }
            }
            else
            {
                result = new ModelError { MessageNumber = 12587010, Message = "The command passed in parameters is null" };
            }

            // These calls sit outside the try and the null-model test, so they also run after a
            // failed or rejected move.
            _asyncEngine.RefreshGroups();
            _asyncEngine.RefreshDevicesList();
            return result;
        }

        /// <summary>
        /// Skips the database for null or empty settings; otherwise it loads the parent group and
        /// delegates to the overload that does the check.
        /// </summary>
        private static IList<ActAgentToManualSettings> ValidateGroupTreeDepth(IList<ActAgentToManualSettings> settings, int groupId)
        {
            if (settings == null || !settings.Any())
            {
                return settings;
            }

            using (var context = DaoContext.Create(true))
            {
                var daoGroup = context.Create<DaoGroupManual>();
                var parentGroup = daoGroup.Get(groupId);
                return ValidateGroupTreeDepth(settings, parentGroup);
            }
        }

        private static IList<ActAgentToManualSettings> ValidateGroupTreeDepth(IList<ActAgentToManualSettings> settings, GroupManual parentGroup)
        {
            if (settings == null || settings.Count == 0)
            {
                return settings;
            }

            // Each setting adds one level below the parent. Example: a parent at level 3 with 5
            // settings needs 8 levels, which is more than 7, so it throws; a parent at level 2
            // with the same 5 settings reaches exactly 7 and passes.
            const int maxGroupTreeDepth = 7;
            int parentLevel = parentGroup.GetStaticGroupLevel();
            if (parentLevel + settings.Count > maxGroupTreeDepth)
            {
                throw new LocalizedException("Groups_MaxDepth_Validator");
            }

            return settings;
        }

        /// <summary>
        /// Moves the agents first and only runs the conformity update when some agent ids came
        /// back.
        /// </summary>
        private void MoveAgentsAndUpdateConformity(IList<Guid> agents, int groupId)
        {
            List<int> moveAgentsIds = MoveAgentsInsideGroup(agents, groupId);

            if (moveAgentsIds != null && moveAgentsIds.Any())
            {
                // The label depends on how many agents moved. Example: agent id 42 moved into
                // group 9 gives "MoveAgent#42_ToGroup9_FromScenario", and three agents give
                // "Move3Agents_ToGroup9_FromScenario".
                string inventoryVersion = moveAgentsIds.Count == 1
                    ? $"MoveAgent#{moveAgentsIds[0]}_ToGroup{groupId}_FromScenario"
                    : $"Move{moveAgentsIds.Count}Agents_ToGroup{groupId}_FromScenario";
                ConformityEngine.Instance.UpdateConformityInsideOneManualGroup(inventoryVersion, moveAgentsIds, -1,
                    groupId);
            }
        }

        /// <summary>
        /// Recursive step of the tree build. At depth index it groups the agents by the value of
        /// that setting's expression, finds or creates a child group named after each value under
        /// the current parent, and then either recurses with that subset of agents and that group
        /// or, at the last setting, moves the subset into it. Example: with two settings, agents
        /// whose first value is X and second value is Y end up in group Y under group X under the
        /// starting group.
        /// </summary>
        private void FillGroupWithChild(IList<Guid> listAgent, int currentParentGroupId, IList<ActAgentToManualSettings> dynamicTreeProperties, int index)
        {
            // Stops when there are no settings or index has passed the last one.
            if (dynamicTreeProperties != null && index < dynamicTreeProperties.Count)
            {
                string expression = dynamicTreeProperties[index].Expression;
                var groupsAgents = new Dictionary<string, List<Guid>>();
                var groupsIds = new Dictionary<string, List<int>>();

                using (DaoContext daoContext = DaoContext.Create(true))
                {
                    DaoAgent daoAgent = daoContext.Create<DaoAgent>();

                    IList<AgentPoco> agentsPoco = new List<AgentPoco>();
                    // Guids with no stored agent are skipped; Get is called twice for each agent
                    // that is found.
                    foreach (Guid agentID in listAgent)
                    {
                        if (daoAgent.Get(agentID) != null)
                        {
                            agentsPoco.Add(daoAgent.Get(agentID));
                        }
                    }

                    // Agents whose value is null or empty are gathered under VALUE_EMPTY, so they
                    // still get a group.
                    foreach (var groupedAgentPoco in ConformityUtils.GetPredefinedValues(expression, agentsPoco, dynamicTreeProperties[index].CustomGroupName))
                    {
                        groupsAgents.Add(!string.IsNullOrEmpty(groupedAgentPoco.Key) ? groupedAgentPoco.Key : VALUE_EMPTY, groupedAgentPoco.Select(x => x.AgentIdentifier).ToList());
                        groupsIds.Add(!string.IsNullOrEmpty(groupedAgentPoco.Key) ? groupedAgentPoco.Key : VALUE_EMPTY, groupedAgentPoco.Select(x => x.Id).ToList());
                    }
                }

                foreach (KeyValuePair<string, List<Guid>> propertyValue in groupsAgents)
                {
                    int currentGroupId = -1;
                    // Each value gets its own writable context, so the group for one value is
                    // saved separately from the others.
                    using (DaoContext daoContext = DaoContext.Create(false))
                    {
                        DaoGroupManual daoGroup = daoContext.Create<DaoGroupManual>();

                        GroupManual currentGroupManual = null;
                        GroupManual currentParentGroup = daoGroup.Get(currentParentGroupId);

                        // Under the root group, matching names are looked up among the root groups
                        // and a new group gets no Parent. Below it, the parent's own children are
                        // searched instead.
                        bool rootGroup = currentParentGroup.Name == SOLUTIONS_GROUP_NAME;

                        IEnumerable<Group> currentGroups;

                        if (rootGroup)
                        {
                            currentGroups = daoGroup.GetAllRootGroups(false);
                            if (currentGroups != null)
                            {
                                currentGroups = currentGroups.Where(x => x.Name == propertyValue.Key);
                            }
                        }
                        else
                        {
                            // A parent with a null Childs collection counts as having no matching
                            // child.
                            currentGroups = currentParentGroup.Childs?.Where(x => x.Name == propertyValue.Key) ?? new List<Group>();
                        }


                        if (currentGroups == null || currentGroups.Count() == 0)
                        {
                            if (rootGroup)
                            {
                                currentGroupManual = new GroupManual
                                {
                                    Name = propertyValue.Key,
                                };
                            }
                            else
                            {
                                // Position equals the current child count, so the new group goes
                                // at the end. Example: a parent with 3 children gives Position 3.
                                currentGroupManual = new GroupManual
                                {
                                    Name = propertyValue.Key,
                                    Parent = currentParentGroup,
                                    Position = currentParentGroup.Childs.Count()
                                };
                                currentParentGroup.Childs.Add(currentGroupManual);
                            }

                            // The level is worked out after Parent is set, so it reflects where
                            // the group really sits. Childs starts empty so later steps can add
                            // children to it.
                            currentGroupManual.Level = currentGroupManual.GetStaticGroupLevel();
                            currentGroupManual.Childs = new List<Group>();
                        }
                        else
                        {
                            // When several groups share the name, the first one is reused.
                            currentGroupManual = currentGroups.FirstOrDefault() as GroupManual;
                        }

                        daoGroup.SaveOrUpdate(currentGroupManual);
                        // The parent is saved as well, so a newly added child is kept in its
                        // Childs collection.
                        daoGroup.SaveOrUpdate(currentParentGroup);

                        // The id is read after saving, and the recursion or the move below uses it
                        // as the parent or the target.
                        currentGroupId = currentGroupManual.Id;

                        // The group refresh is requested only once this context's transaction
                        // commits.
                        daoContext.Transaction.TransactionCommitted += () =>
                        {
                            _asyncEngine.RefreshGroups();
                        };

                        // Flush sends the pending group changes to the database before the context
                        // ends.
                        daoContext.Transaction.Session.Flush();
                    }

                    // Only the last setting places agents. Earlier levels pass just this value's
                    // agents one level deeper.
                    if (index == dynamicTreeProperties.Count - 1)
                    {
                        List<int> moveAgentsIds = MoveAgentsInsideGroup(propertyValue.Value, currentGroupId);

                        // MoveAgentsInsideGroup always returns a list, so only emptiness is
                        // checked here.
                        if (moveAgentsIds.Any())
                        {
                            string inventoryVersion = moveAgentsIds.Count == 1 ? $"MoveAgent#{moveAgentsIds.First()}_ToGroup{currentGroupId}_FromScenario" : $"Move{moveAgentsIds.Count}Agents_ToGroup{currentGroupId}_FromScenario";
                            ConformityEngine.Instance.UpdateConformityInsideOneManualGroup(inventoryVersion, moveAgentsIds, -1, currentGroupId);
                        }
                    }
                    else
                    {
                        FillGroupWithChild(propertyValue.Value, currentGroupId, dynamicTreeProperties, index + 1);
                    }
                }
            }
        }

        /// <summary>
        ///     The parameters are <see cref="Agent" />'s and the destination <see cref="Group" />'s id. The agents are
        ///     moved inside the destination group.
        /// </summary>
        /// <returns> List Of Future AgentsId </returns>
        private List<int> MoveAgentsInsideGroup(IList<Guid> listAgent, int newGroupId)
        {
            // Trigger data for the automatic policies, filled with the agents whose group actually
            // changes.
            var data = new AgentInGroupTriggerData();
            // Starts with the target id; the target's ancestors are appended by the loop below.
            List<int?> parentHierarchy = new List<int?> { newGroupId };
            var listAgentIds = new List<int>();

            bool solutionsGroup = false;
            GroupManual newGroup;
            using (DaoContext context = DaoContext.Create(true))
            {
                newGroup = context.Create<DaoGroupManual>().Get(newGroupId);
                GroupManual targetGroup = newGroup;
                // Moving into the root group is treated as leaving every group: each agent gets
                // null for Group and for all seven level links.
                solutionsGroup = newGroup != null && newGroup.Name == SOLUTIONS_GROUP_NAME;

                // Walks upward from the target, adding each parent's id until a group without a
                // parent is reached.
                while (newGroup != null)
                {
                    if (newGroup.Parent != null)
                    {
                        parentHierarchy.Add(newGroup.Parent.Id);
                    }

                    newGroup = newGroup.Parent;
                }

                // After reversing, index 0 holds the topmost ancestor. Example: target 9 with
                // parent 4, whose parent is 1, gives [9, 4, 1], which reverses to [1, 4, 9]; that
                // sets GroupLevel1 to 1, GroupLevel2 to 4 and GroupLevel3 to 9, and leaves the
                // rest null.
                parentHierarchy.Reverse();
                const int maxGroupTreeDepth = 7;
                // Appends a null whenever Count is below i, so the list ends with at least 7
                // entries and indices 0 to 6 can always be read. Example: 3 entries grow to 7 as i
                // runs from 4 to 7.
                for (int i = 0; i <= maxGroupTreeDepth; i++)
                {
                    if (parentHierarchy.Count() < i)
                    {
                        parentHierarchy.Add(null);
                    }
                }

                // The trigger data gets a clone of the target group, or null when that group was
                // not found.
                data.TargetGroup = targetGroup != null ? targetGroup.Clone() : null;
            }

            foreach (Guid guid in listAgent)
            {
                // Each agent is updated in its own writable context and transaction.
                using (DaoContext context = DaoContext.Create(false))
                {
                    var rulesOutOfTheScope = new List<MonitoringRuleAssignedPoco>();

                    var publisherMonitoring = new PublisherMonitoring(context.Transaction);
                    DaoMonitoringRuleAssigned daoMonitoringRuleAssigned = context.Create<DaoMonitoringRuleAssigned>();
                    DaoAgent daoAgent = context.Create<DaoAgent>();
                    DaoGroupManual daoGroup = context.Create<DaoGroupManual>();

                    AgentPoco agent = daoAgent.Get(guid);

                    // Every agent's id is returned, even when it was already in the target group,
                    // so the conformity update that follows covers all of them.
                    listAgentIds.Add(agent.Id);
                    // Only agents that really change group are recorded for the automatic
                    // policies, together with a clone of their previous group, keyed by agent id,
                    // or null if they had no group.
                    if (agent.Group == null || agent.Group.Id != newGroupId)
                    {
                        // Clone for the dictionary, to avoid the DB being updated until the last moment
                        AgentPoco agentClone = agent.Clone();
                        data.AgentsList.Add(agentClone);

                        GroupManual cloneManual = agent.Group?.Clone();

                        data.AgentCurrentGroupDictionary.Add(agent.Id, cloneManual);
                    }

                    // The target is loaded again in this context, so the entity attached to the
                    // agent belongs to this session.
                    GroupManual groupToAdd = daoGroup.Get(newGroupId);

                    // Collects the agent's assigned rules that no longer fit once it is in the new
                    // group; they are published as removals after the group links are rewritten.
                    publisherMonitoring.AddRulesOutOfScopeForAgent(agent, groupToAdd, daoMonitoringRuleAssigned,
                        rulesOutOfTheScope);

                    if (solutionsGroup)
                    {
                        agent.Group = null;
                        agent.GroupLevel1 = null;
                        agent.GroupLevel2 = null;
                        agent.GroupLevel3 = null;
                        agent.GroupLevel4 = null;
                        agent.GroupLevel5 = null;
                        agent.GroupLevel6 = null;
                        agent.GroupLevel7 = null;
                    }
                    else
                    {
                        agent.Group = groupToAdd;
                        // Each level link is loaded by id from the hierarchy, or set to null when
                        // that level is padding.
                        agent.GroupLevel1 = parentHierarchy[0] == null
                            ? null
                            : context.Transaction.Session.Load<GroupManual>(parentHierarchy[0]);
                        agent.GroupLevel2 = parentHierarchy[1] == null
                            ? null
                            : context.Transaction.Session.Load<GroupManual>(parentHierarchy[1]);
                        agent.GroupLevel3 = parentHierarchy[2] == null
                            ? null
                            : context.Transaction.Session.Load<GroupManual>(parentHierarchy[2]);
                        agent.GroupLevel4 = parentHierarchy[3] == null
                            ? null
                            : context.Transaction.Session.Load<GroupManual>(parentHierarchy[3]);
                        agent.GroupLevel5 = parentHierarchy[4] == null
                            ? null
                            : context.Transaction.Session.Load<GroupManual>(parentHierarchy[4]);
                        agent.GroupLevel6 = parentHierarchy[5] == null
                            ? null
                            : context.Transaction.Session.Load<GroupManual>(parentHierarchy[5]);
                        agent.GroupLevel7 = parentHierarchy[6] == null
                            ? null
                            : context.Transaction.Session.Load<GroupManual>(parentHierarchy[6]);
                    }

                    publisherMonitoring.PublishRemoveRule(rulesOutOfTheScope);

                    // Each agent's commit asks for its own group refresh.
                    context.Transaction.TransactionCommitted += () =>
                    {
                        _asyncEngine.RefreshGroups();
                    };

                    context.Transaction.Session.Flush();
                }
            }

            // The automatic policies run once for the whole batch, in a final context of their
            // own, after every agent has been moved.
            using (DaoContext context = DaoContext.Create(false))
            {
                if (data.AgentsList.Count > 0)
                {
                    // The data is marked as an automatic move before the policies engine evaluates
                    // it.
                    data.AutomaticMove = true;

                    // Any commands the policies produce are published in this same transaction; a
                    // null array publishes nothing.
                    CommandPoco[] commandsToPublish =
                        AutomaticPoliciesEngine.PerformTriggerData(context.Transaction, data);

                    if (commandsToPublish != null)
                    {
                        Publisher.PublishPoliciesCommands(context.Transaction,
                            commandsToPublish);
                    }
                }
            }

            return listAgentIds;
        }

        /// <summary>
        /// Turns the template into a task and publishes it to every agent listed in To, with no
        /// scope filter. It returns the model on success, null after an exception, and an error
        /// model when the model is null.
        /// </summary>
        private IModel PlayTemplate(PlayTemplateCommand command)
        {
            IModel result = null;
            if (command.Model != null)
            {
                DaoTransaction daoTransaction = null;
                try
                {
                    var daoFactory = new DaoFactory();
                    daoTransaction = daoFactory.CreateDaoTransaction();
                    daoTransaction.Begin(false);
                    DaoTemplate daoTemplate = daoFactory.CreateDaoTemplate(daoTransaction);
 
                    TaskPoco currentTask = ManagerCommon.GetTaskFromTemplate(daoTemplate.Get(command.Model.TemplateId));

                    DaoAgent daoAgent = daoFactory.CreateDaoAgent(daoTransaction);

                    IList<AgentPoco> agents = daoAgent.GetAll(command.Model.To);

                    Publisher.PublishPoliciesTask(currentTask, agents, daoTransaction, command.Model.RecipeId);
                    result = command.Model;
                }
                catch (Exception e)
                {
                    result = null;
                    Logger.GetLogger(this).Error("Unable to play command : PlayTemplateCommand ", e);
                }
                finally
                {
                    // Publishing commits and closes the session; a failure before it leaves the
                    // session to close here.
                    daoTransaction?.CloseSession();
                }
            }
            else
            {
                result = new ModelError { MessageNumber = 12587010, Message = "The command passed in parameters is null" };
            }

            return result;
        }

        private IModel PlayCommandOnAgent(PlayCommandOnAgentCommand command)
        {
            IModel result = null;
            if (command.Model != null)
            {
                DaoTransaction daoTransaction = null;
                try
                {
                    var daoFactory = new DaoFactory();
                    daoTransaction = daoFactory.CreateDaoTransaction();
                    daoTransaction.Begin(false);

                    // The caller's command list is wrapped in a hidden task and published to the
                    // listed agents with the recipe id.
                    TaskPoco taskpoco = new TaskPoco()
                    {
                        Hidden = true,
                        Commands = command.Model.Commands
                    };

                    DaoAgent daoAgent = daoFactory.CreateDaoAgent(daoTransaction);

                    IList<AgentPoco> agents = daoAgent.GetAll(command.Model.To);

                    Publisher.PublishPoliciesTask(taskpoco, agents, daoTransaction, command.Model.RecipeId);
                    result = command.Model;
                }
                catch (Exception e)
                {
                    result = null;
                    Logger.GetLogger(this).Error("Unable to play command : RetrieveFileOnAgentCommand ", e);
                }
                finally
                {
                    // Publishing commits and closes the session; a failure before it leaves the
                    // session to close here.
                    daoTransaction?.CloseSession();
                }
            }
            else
            {
                result = new ModelError { MessageNumber = 12587010, Message = "The command passed in parameters is null" };
            }

            return result;
        }

        ///<summary>
        /// Send a mail with configuration for parameters and content for the body.
        ///</summary>
        private IModel MailSend(MailSendModel model)
        {
            // A null model gives error model 22020112 without trying to send.
            if (model == null)
            {
                return new ModelError { MessageNumber = 22020112, Message = "The model for MailSendCommand is null." };
            }

            try
            {
                MailUtils.SendMail(model);
                return model;
            }
            catch (LocalizedException lex)
            {
                // A localized failure returns the error model it already carries; any other
                // exception is wrapped in a new error model along with its text.
                return lex.ModelError;
            }
            catch (Exception ex)
            {
                return new ModelError { MessageNumber = 22020113, MessageParams = new[] { $"{ex}" }, Message = $"An error occurred while trying to send mail: {ex}" };
            }
        }

        #endregion

        #region Attributes

        /// <summary>
        /// Shared singleton set in the constructor; group moves ask it to refresh groups after
        /// commits and to refresh groups and devices when MoveGroup ends.
        /// </summary>
        private readonly AsyncRequestEngine _asyncEngine;

        /// <summary>
        /// Group name used when an agent's expression value is null or empty.
        /// </summary>
        private const string VALUE_EMPTY = "No value";

        /// <summary>
        /// The root group is recognised by this name, by comparing names and not ids.
        /// </summary>
        private const string SOLUTIONS_GROUP_NAME = GroupManual.ROOT_GROUP;
        #endregion
    }
}
