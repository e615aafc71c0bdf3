/*
 * Named actions that run automatic-policy commands: each derived action turns trigger data into
 * commands through AutomaticPoliciesEngine.PerformTriggerData and publishes them with
 * Publisher.PublishPoliciesCommands. Each Do opens its own DaoContext and uses that context's
 * transaction for both steps, independent of whichever code created the action.
 * RunOnceScenarioInterceptorAction loads one recipe and runs its trigger once, while
 * TriggeredScenarioInterceptorAction processes trigger data handed to it at construction.
 * Instances are queued on a transaction interceptor with AddInterceptorAction, as
 * TaskMonitoringEngine does.
 */
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Logging;
using Miletia.Dao;
using Miletia.Dao.Interceptors;
using Miletia.Dao.Repository.Common;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.Trigger;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Conformity;
using Miletia.SchedulingEngine;

namespace Miletia.Manager.Engine.Interceptors
{
    /// <summary>
    /// Common base holding the action name; each subclass supplies Do.
    /// </summary>
    public abstract class ScenarioInterceptorAction : IInterceptorAction
    {
        public string Name { get; }

        protected ScenarioInterceptorAction(string name)
        {
            Name = name;
        }

        public abstract void Do();
    }

    public class RunOnceScenarioInterceptorAction : ScenarioInterceptorAction
    {
        private readonly int _recipeId;

        public RunOnceScenarioInterceptorAction(string name, int recipeId) : base(name)
        {
            _recipeId = recipeId;
        }

        /// <summary>
        /// Does nothing when the recipe is missing or lacks trigger or action settings.
        /// </summary>
        public override void Do()
        {
            using (DaoContext daoContext = DaoContext.Create(false))
            {
                DaoRecipe daoRecipe = daoContext.Create<DaoRecipe>();
                RecipePoco recipePoco = daoRecipe.Get(_recipeId);

                CommandPoco[] policyCommands = null;

                if (recipePoco != null && recipePoco.TriggerSetting != null && recipePoco.ActionsSetting != null)
                {
                    // Only AgentInGroup and AgentChanged are handled. Any other trigger type
                    // leaves policyCommands null, so nothing is published.
                    var triggerType = (TriggerType)recipePoco.TriggerSetting.TypeTrigActSetting;

                    switch (triggerType)
                    {
                        case TriggerType.AgentInGroup:
                            // Settings is cast to the trigger class matching the type just read.
                            // RunOnce receives the transaction and the recipe id, and null trigger
                            // data means no commands.
                            AgentInGroupTriggerData agentInGroupTriggerData = ((AgentInGroupTrigger)recipePoco.TriggerSetting.Settings).RunOnce(daoContext.Transaction, recipePoco.Id);

                            if (agentInGroupTriggerData != null)
                            {
                                policyCommands = AutomaticPoliciesEngine.PerformTriggerData(daoContext.Transaction, agentInGroupTriggerData, recipePoco.Id);
                            }
                            break;

                        case TriggerType.AgentChanged:
                            MultipleAgentChangedTriggerData agentChangedTriggerData = ((AgentChangedTrigger)recipePoco.TriggerSetting.Settings).RunOnce(daoContext.Transaction, recipePoco.Id);

                            if (agentChangedTriggerData != null)
                            {
                                policyCommands = AutomaticPoliciesEngine.PerformTriggerData(daoContext.Transaction, agentChangedTriggerData, recipePoco.Id);
                            }
                            break;
                    }

                    // Publishing uses the same transaction in which the commands were produced.
                    if (policyCommands != null)
                    {
                        Publisher.PublishPoliciesCommands(daoContext.Transaction, policyCommands);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Interceptor action to execute policies trigggered in Agent Mode
    /// </summary>
    public class TriggeredScenarioInterceptorAction : ScenarioInterceptorAction
    {
        private readonly IList<ITriggerData> _triggerDataList;

        /// <summary>
        /// Constructor using a list on trigger data
        /// </summary>
        /// <param name="name"></param>
        /// <param name="collection"></param>
        public TriggeredScenarioInterceptorAction(string name, ICollection<ITriggerData> collection) : base(name)
        {
            // ToList builds a new list, so the Clear in Do empties this copy and not the caller's
            // collection. A null collection makes ToList throw.
            _triggerDataList = collection.ToList();
        }

        /// <summary>
        /// Constructor using params
        /// </summary>
        /// <param name="name">Action name</param>
        /// <param name="collection">List of trigger data's</param>
        public TriggeredScenarioInterceptorAction(string name, params ITriggerData[] collection) : this(name, collection.ToList()) { }

        /// <summary>
        /// Do Action
        /// </summary>
        public override void Do()
        {
            //Do Nothing
            if (_triggerDataList == null || _triggerDataList.Count == 0) return;

            using (DaoContext daoContext = DaoContext.Create(false))
            {
                try
                {
                    //Perform all commands
                    foreach (ITriggerData triggerData in _triggerDataList)
                    {
                        // Passes -1 in the position where RunOnceScenarioInterceptorAction passes
                        // the recipe id.
                        CommandPoco[] commandPoco = AutomaticPoliciesEngine.PerformTriggerData(daoContext.Transaction, triggerData, -1);
                        if (commandPoco != null)
                        {
                            Publisher.PublishPoliciesCommands(daoContext.Transaction, commandPoco);
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // An exception stops the remaining trigger data. It is logged and not
                    // rethrown.
                    Logger.GetLogger(this).Error("Error while Performing Agent Trigger Data.", e);
                }
                finally
                {
                    // Clearing the list makes any later Do call return at the empty-list check, so
                    // the data is processed at most once, even after a failure.
                    _triggerDataList.Clear();
                }
            }
        }
    }
}
