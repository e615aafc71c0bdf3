/*
 * Turns an automatic-policy trigger into a single command that makes devices deploy or remove one
 * monitoring rule. RunAction reads the affected devices from the trigger data, chosen by trigger
 * type. Each PrepareCommandDeployRule overload funnels into the params overload, which wraps a
 * DeployRuleCommand in a CommandPoco. Any exception is logged and gives a null command. The
 * obsolete class only exists so that older stored settings load and can be turned into the current
 * action through Update.
 */
using System;
using System.Linq;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Update;
using Miletia.Dao;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Commands;

namespace Miletia.Manager.AutomaticPolicies.Action
{
    /// <summary>
    /// Action that deploys, or removes, monitoring rule RuleId on the devices named by the trigger.
    /// </summary>
    [Serializable]
    public class DeployRuleAction : IActionSettings, IUpdatedAction
    {
        #region IActionModel implements
        public int RuleId { get; set; }
        /// <summary>
        /// Only NotIn turns the command into a removal; every other value deploys the rule.
        /// </summary>
        public ConditionValue Comparator { get; set; }

        public CommandPoco RunAction(RecipePoco recipe, ITriggerData triggerData, DaoTransaction transaction)
        {
            CommandPoco command = null;
            try
            {
                // Trigger types not listed here produce no command, and neither do automatic group
                // moves or an unexpected trigger data class.
                switch (triggerData.TriggerType)
                {
                    case TriggerType.AgentInGroup:
                        var agentInGroupTriggerData = triggerData as AgentInGroupTriggerData;
                        if (agentInGroupTriggerData != null && !agentInGroupTriggerData.AutomaticMove)
                        {
                            command = PrepareCommandDeployRule(recipe, agentInGroupTriggerData);
                        }
                        break;
                    case TriggerType.AgentChanged:
                        if (triggerData is MultipleAgentChangedTriggerData)
                        {
                            var multipleAgentChangedTriggerData = triggerData as MultipleAgentChangedTriggerData;
                            // If AgentsList is null, ToArray throws, and the exception is logged
                            // at the catch below.
                            command = PrepareCommandDeployRule(recipe, multipleAgentChangedTriggerData.AgentsList.ToArray());
                        }
                        else if (triggerData is AgentChangedTriggerData)
                        {
                            var agentChangedTriggerData = triggerData as AgentChangedTriggerData;
                            command = PrepareCommandDeployRule(recipe, agentChangedTriggerData.Agent);
                        }
                        break;
                    case TriggerType.AgentHello:
                        // The as cast gives null for another trigger data class, so reading Agent
                        // throws; the catch below logs it and the result stays null.
                        command = PrepareCommandDeployRule(recipe, triggerData as AgentHelloTriggerData);
                        break;
                    case TriggerType.AgentEnrolled:
                        command = PrepareCommandDeployRule(recipe, triggerData as AgentEnrolledTriggerData);
                        break;

                }
            }
            catch (Exception ex)
            {
                // A failure is logged as a warning and turns into a null return, so callers see it
                // exactly like a trigger that needs no command.
                Logger.GetLogger(this).Warn("AutomaticPolicies - Publish Action failed ! ", ex);
            }
            return command;
        }
        #endregion

        #region Methods
        private CommandPoco PrepareCommandDeployRule(RecipePoco recipe, AgentEnrolledTriggerData triggerData)
        {
          // A single agent reaches the params overload as a one-element array.
          return PrepareCommandDeployRule(recipe, triggerData.Agent);  
        }
        private CommandPoco PrepareCommandDeployRule(RecipePoco recipe, AgentHelloTriggerData triggerData)
        {
            return PrepareCommandDeployRule(recipe, triggerData.Agent);
        }

        private CommandPoco PrepareCommandDeployRule(RecipePoco recipe, AgentInGroupTriggerData triggerData)
        {
            // Each agent listed in the group trigger becomes a target, before duplicates are
            // removed.
            return PrepareCommandDeployRule(recipe, triggerData.AgentsList.ToArray());
        }

        private CommandPoco PrepareCommandDeployRule(RecipePoco recipe, params Manager.Common.Domain.Config.AgentPoco[] agents)
        {
            // The fresh Guid is reused as the inner command's WebGuid so the two can be matched.
            var command = new CommandPoco
            {
                CommandType = typeof(DeployRuleCommand).ToString(),
                Guid = Guid.NewGuid()
            };

            var cmd = new DeployRuleCommand()
            {
                Model = new DeployRuleModel
                    {
                        RecipeId = recipe.Id,
                        RuleId = RuleId,
                        To = agents.Select(x => x.AgentIdentifier).Distinct().ToList(),
                        RemoveCommand = Comparator == ConditionValue.NotIn
                    },
                WebGuid = command.Guid,
            };
            command.BinaryCommand = cmd;
            return command;
        }
        #endregion Methods
    }



    /// <summary>
    /// Kept so that stored settings can still be deserialized. Update converts them to
    /// DeployRuleAction, which then uses the default Comparator.
    /// </summary>
    [Serializable]
    [Obsolete("", true)]
    public class ActDeployRule : IActionSettings, IUpdatableAction
    {
        #region IActionModel implements
        public int RuleId { get; set; }

        public CommandPoco RunAction(RecipePoco recipe, ITriggerData triggerData, DaoTransaction transaction)
        {
            // The obsolete action never produces a command, so a policy still holding it does
            // nothing until converted.
            return null;
        }

        public IUpdatedAction Update()
        {
            // Only RuleId carries over to the new action.
            return new DeployRuleAction
            {
                RuleId = RuleId
            };
        }
        #endregion
    }
}
