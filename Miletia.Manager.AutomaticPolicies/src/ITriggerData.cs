/*
 * Describes what fired an automatic policy. ITriggerData holds the recipe id, a hidden flag and
 * the trigger type. Each derived interface adds one object the trigger concerns: an agent, a list
 * of agents, a file, an incident, a monitoring rule, a recipe, a task or a template. These objects
 * have getters only, so the implementer fixes them.
 */
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.AutomaticPolicies
{
    public interface IAgentTriggerData : ITriggerData
    {
        AgentPoco Agent { get; }
    }

    public interface IFileTriggerData : ITriggerData
    {
        FileBasePoco File { get; }
    }

    public interface IIncidentTriggerData : ITriggerData
    {
        IncidentManagementPoco Incident { get; }
    }

    public interface IMonitoringRuleTriggerData : ITriggerData
    {
        MonitoringRulePoco MonitoringRule { get; }
    }

    public interface IMultipleAgentTriggerData : ITriggerData
    {
        System.Collections.Generic.IList<AgentPoco> AgentsList { get; }
    }

    public interface IRecipeTriggerData : ITriggerData
    {
        Common.Domain.AutomaticPolicies.RecipePoco Recipe { get; }
    }

    public interface ITaskTriggerData : ITriggerData
    {
        TaskPoco Task { get; }
    }

    public interface ITemplateTriggerData : ITriggerData
    {
        TemplatePoco Template { get; }
    }

    public interface ITriggerData
    {
        int RecipeId { get; set; }

        bool Hidden { get; set; }

        /// <summary>
        /// Unlike RecipeId and Hidden, which callers may set after the data is built, the trigger
        /// type can only be read.
        /// </summary>
        Miletia.Common.AutomaticPolicies.TriggerType TriggerType { get; }
    }
}
