/*
 * Turns an automatic-policy trigger into a PlayTemplateCommand that plays TemplateId on the agents
 * the trigger names, tagged with the recipe id. RunAction switches on the trigger type; incident,
 * hello and enrolled triggers go through typed overloads that pick out the single agent, while
 * agent-in-group and agent-changed triggers are unpacked inline. All paths end in the params
 * overload that builds the command. Unlisted trigger types, suppressed AgentInGroup triggers and
 * exceptions give null, and exceptions are logged.
 */
namespace Miletia.Manager.AutomaticPolicies.Action
{
	using System;
	using System.Linq;
	using Manager.AutomaticPolicies.TriggersData;
	using Manager.Common.Domain.AutomaticPolicies;
	using Manager.Common.Domain.Tasks;
	using Miletia.Common.AutomaticPolicies;
	using Miletia.Common.Models;
	using Miletia.Dao;
	using Miletia.Manager.Commands;

	[Serializable]
	public class ExecuteTemplateAction : ITemplateActionSettings, IUpdatedAction
	{
		#region Properties
		public int TemplateId { get; set; }
		#endregion

		#region Methods
		public CommandPoco RunAction(RecipePoco recipe, ITriggerData triggerData, DaoTransaction transaction)
		{
			CommandPoco command = null;
			try
			{
				// A null triggerData throws here and, like any failure in this block, reaches the
				// catch, which logs and returns null.
				switch (triggerData.TriggerType)
				{
					case TriggerType.OneAgentCorrelatedIncidentOpened:
						command = PrepareCommandExecuteTemplate(recipe, triggerData as IIncidentTriggerData);
					break;
					case TriggerType.AgentInGroup:
						var agentInGroupTriggerData = triggerData as AgentInGroupTriggerData;
						// Nothing is built when the cast fails or AutomaticMove is set.
						if (agentInGroupTriggerData != null)
						{
							// In AgentInGroupTriggerData, the AutomaticMove flag is needed by the action to avoid execution in some cases
							if (!agentInGroupTriggerData.AutomaticMove)
							{
								command = PrepareCommandExecuteTemplate(recipe, agentInGroupTriggerData.AgentsList.ToArray());
							}
						}
						break;
					case TriggerType.AgentChanged:
						// The multi-agent class is tested first; data of neither class leaves
						// command null.
						if (triggerData is MultipleAgentChangedTriggerData)
						{
							var multipleAgentChangedTriggerData = triggerData as MultipleAgentChangedTriggerData;
							command = PrepareCommandExecuteTemplate(recipe, multipleAgentChangedTriggerData.AgentsList.ToArray());
						}
						else if (triggerData is AgentChangedTriggerData)
						{
							var agentChangedTriggerData = triggerData as AgentChangedTriggerData;
							command = PrepareCommandExecuteTemplate(recipe, agentChangedTriggerData.Agent);
						}
						break;
					case TriggerType.AgentHello:
						// If the cast yields null, the overload throws when it reads Agent, and
						// the catch turns that into a null result.
						command = PrepareCommandExecuteTemplate(recipe, triggerData as AgentHelloTriggerData);
						break;
					case TriggerType.AgentEnrolled:
						command = PrepareCommandExecuteTemplate(recipe, triggerData as AgentEnrolledTriggerData);
						break;
				}
			}
			catch (Exception ex)
			{
				Miletia.Common.Logging.Logger.GetLogger(this).Warn("AutomaticPolicies - Publish Action failed ! ", ex);
			}
			return command;
		}

		private CommandPoco PrepareCommandExecuteTemplate(RecipePoco recipe, AgentEnrolledTriggerData triggerData)
		{
			return PrepareCommandExecuteTemplate(recipe, triggerData.Agent);
		}

		private CommandPoco PrepareCommandExecuteTemplate(RecipePoco recipe, AgentHelloTriggerData triggerData)
		{
			return PrepareCommandExecuteTemplate(recipe, triggerData.Agent);
		}

		private CommandPoco PrepareCommandExecuteTemplate(RecipePoco recipe, AgentInGroupTriggerData triggerData)
		{
			return PrepareCommandExecuteTemplate(recipe, triggerData.AgentsList.ToArray());
		}

		private CommandPoco PrepareCommandExecuteTemplate(RecipePoco recipe, IIncidentTriggerData triggerData)
		{
			return PrepareCommandExecuteTemplate(recipe, triggerData.Incident.Agent);
		}

		/// <summary>
		/// Each call makes a fresh Guid, shared by the envelope and the inner command's WebGuid. To
		/// holds the distinct agent identifiers, e.g. A, A, B becomes [A, B]; recipe must be
		/// non-null because its Id is read.
		/// </summary>
		private CommandPoco PrepareCommandExecuteTemplate(RecipePoco recipe, params Manager.Common.Domain.Config.AgentPoco[] agents)
		{
			var command = new CommandPoco
			{
				CommandType = typeof(PlayTemplateCommand).ToString(),
				Guid = Guid.NewGuid()
			};

			var wanmasterCommand = new PlayTemplateCommand
			{
				Model = new PlayTemplateModel
				{
					RecipeId = recipe.Id,
					TemplateId = this.TemplateId,
					To = agents.Select(x => x.AgentIdentifier).Distinct().ToList()
				},
				WebGuid = command.Guid
			};

			command.BinaryCommand = wanmasterCommand;
			return command;
		}
		#endregion
	}
}
