/*
 * Turns an automatic-policy trigger into a command that makes the affected agents run an inventory
 * request with both DoConfiguration and DoInventory set. RunAction follows the same trigger switch
 * as the template action, resolving each trigger to one agent or a list of agents. The final
 * overload nests a GenerateInventoryCommand inside a PlayCommandOnAgentCommand, each wrapped in
 * its own CommandPoco, and targets the distinct agent identifiers. Unlisted trigger types,
 * suppressed AgentInGroup triggers and exceptions yield null, and exceptions are logged as
 * warnings.
 */
namespace Miletia.Manager.AutomaticPolicies.Action
{
	using System;
	using System.Linq;
	using Manager.AutomaticPolicies.TriggersData;
	using Manager.Common.Domain.AutomaticPolicies;
	using Manager.Common.Domain.Tasks;
	using Miletia.Common.AutomaticPolicies;
	using Miletia.Common.Commands.Common;
	using Miletia.Common.Models;
	using Miletia.Common.Models.Common;
	using Miletia.Dao;
	using Miletia.Manager.Commands;

	[Serializable]
	public class RefreshInventoryAction : IActionSettings, IUpdatedAction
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
				// A null triggerData throws here and is turned into a logged warning and a null
				// result by the catch.
				switch (triggerData.TriggerType)
				{
					case TriggerType.OneAgentCorrelatedIncidentOpened:
						command = PrepareCommandExecuteTemplate(recipe, triggerData as IIncidentTriggerData);
						break;
					case TriggerType.AgentInGroup:
						var agentInGroupTriggerData = triggerData as AgentInGroupTriggerData;
						// A failed cast or a set AutomaticMove flag leaves command null.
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
		/// Builds two envelopes: the inner one carries the inventory request, and the outer one
		/// delivers that list of commands to the agents. Their Guids come from separate NewGuid
		/// calls, so they differ.
		/// </summary>
		private CommandPoco PrepareCommandExecuteTemplate(RecipePoco recipe, params Manager.Common.Domain.Config.AgentPoco[] agents)
		{
			// Both the configuration and the inventory flags are set, so one request covers both.
			var commandRefreshInventory = new CommandPoco
			{
				BinaryCommand = new GenerateInventoryCommand
				{
					Model = new GenerateInventoryModel
					{
						DoConfiguration = true,
						DoInventory = true
					}
				},
				CommandType = typeof(Miletia.Common.Commands.Common.GenerateInventoryCommand).ToString(),
				Guid = Guid.NewGuid()
			};

			// Set after construction because an object initializer cannot read the Guid it is
			// assigning; this links the inner command to its own envelope.
			commandRefreshInventory.BinaryCommand.WebGuid = commandRefreshInventory.Guid;

			var command = new CommandPoco
			{
				CommandType = typeof(PlayCommandOnAgentCommand).ToString(),
				Guid = Guid.NewGuid()
			};

			// Commands holds only the inventory envelope, RecipeId ties the run to the triggering
			// recipe, and To keeps the distinct identifiers, e.g. A, B, B gives [A, B].
			var wanmasterCommand = new PlayCommandOnAgentCommand
			{
				Model = new PlayCommandOnAgentModel
				{
					RecipeId = recipe.Id,
					Commands = new System.Collections.Generic.List<CommandPoco>
					           {
						           commandRefreshInventory
					           },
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
