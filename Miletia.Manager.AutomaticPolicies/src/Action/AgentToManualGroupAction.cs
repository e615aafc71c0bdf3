/*
 * Turns an automatic-policy trigger into a command that moves the affected agents into GroupId.
 * RunAction switches on the trigger type, casts the trigger data to its concrete class and hands
 * it to the matching PrepareCommandMoveGroup overload, which picks out one agent or a list of
 * agents. Every overload ends in the params overload, which builds a MoveGroupCommand inside a
 * CommandPoco. Unlisted trigger types, suppressed AgentInGroup triggers and any exception all
 * yield null, and exceptions are logged as warnings.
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
	public class AgentToManualGroupAction : IActionSettings, IUpdatedAction
	{
		#region Properties
		public int GroupId { get; set; }

		/// <summary>
		/// Passed unchanged into the MoveGroupModel of every command this action builds.
		/// </summary>
		public System.Collections.Generic.List<ActAgentToManualSettings> Settings { get; set; }
		#endregion

		#region Methods
		public CommandPoco RunAction(RecipePoco recipe, ITriggerData triggerData, DaoTransaction transaction)
		{
			CommandPoco command = null;
			try
			{
				// A null triggerData throws here and, like any failure in this block, ends in the
				// catch with a null result.
				switch (triggerData.TriggerType)
				{
					case TriggerType.OneAgentCorrelatedIncidentOpened:
						command = PrepareCommandMoveGroup(triggerData as IIncidentTriggerData);
						break;
					case TriggerType.AgentChanged:
						// The multi-agent class is tested first; data matching neither class
						// leaves command null.
						if (triggerData is MultipleAgentChangedTriggerData)
						{
							command = PrepareCommandMoveGroup(triggerData as MultipleAgentChangedTriggerData);
						}
						else if (triggerData is AgentChangedTriggerData)
						{
							command = PrepareCommandMoveGroup(triggerData as AgentChangedTriggerData);
						}
						break;
					case TriggerType.AgentHello:
						command = PrepareCommandMoveGroup(triggerData as AgentHelloTriggerData);
						break;
					case TriggerType.AgentEnrolled:
						command = PrepareCommandMoveGroup(triggerData as AgentEnrolledTriggerData);
						break;
					case TriggerType.AgentInGroup:
						var agentInGroupTriggerData = triggerData as AgentInGroupTriggerData;
						// A failed cast or a set AutomaticMove flag leaves command null, so
						// nothing is built.
						if (agentInGroupTriggerData != null)
						{
							// In AgentInGroupTriggerData, the AutomaticMove flag is needed by the action to avoid execution in some cases
							if (!agentInGroupTriggerData.AutomaticMove)
							{
								command = PrepareCommandMoveGroup(agentInGroupTriggerData);
							}
						}
						break;
				}
			}
			catch (Exception ex)
			{
				Miletia.Common.Logging.Logger.GetLogger(this).Warn("AutomaticPolicies - Publish Action failed ! ", ex);
			}
			return command;
		}

		private CommandPoco PrepareCommandMoveGroup(AgentInGroupTriggerData triggerData)
		{
			return PrepareCommandMoveGroup(triggerData.AgentsList.ToArray());
		}

		private CommandPoco PrepareCommandMoveGroup(AgentEnrolledTriggerData triggerData)
		{
			return PrepareCommandMoveGroup(triggerData.Agent);
		}

		private CommandPoco PrepareCommandMoveGroup(AgentHelloTriggerData triggerData)
		{
			return PrepareCommandMoveGroup(triggerData.Agent);
		}

		private CommandPoco PrepareCommandMoveGroup(AgentChangedTriggerData triggerData)
		{
			return PrepareCommandMoveGroup(triggerData.Agent);
		}

		private CommandPoco PrepareCommandMoveGroup(MultipleAgentChangedTriggerData triggerData)
		{
			return PrepareCommandMoveGroup(triggerData.AgentsList.ToArray());
		}

		private CommandPoco PrepareCommandMoveGroup(IIncidentTriggerData triggerData)
		{
			return PrepareCommandMoveGroup(triggerData.Incident.Agent);
		}

		/// <summary>
		/// A single agent arrives as a one-element array. The targets are the distinct
		/// AgentIdentifier values, so agents with identifiers A, B, A give To = [A, B]; a null
		/// agent entry throws and is caught in RunAction.
		/// </summary>
		private CommandPoco PrepareCommandMoveGroup(params Manager.Common.Domain.Config.AgentPoco[] agents)
		{
			var command = new CommandPoco
			{
				CommandType = typeof(MoveGroupCommand).ToString(),
				Guid = Guid.NewGuid()
			};

			// WebGuid repeats the envelope's Guid, tying the inner command to its CommandPoco.
			var wanmasterCommand = new MoveGroupCommand
			{
				Model = new MoveGroupModel
				{
					GroupId = GroupId,
					To = agents.Select(x => x.AgentIdentifier).Distinct().ToList(),
					Settings = this.Settings,
				},
				WebGuid = command.Guid
			};

			command.BinaryCommand = wanmasterCommand;
			return command;
		}
		#endregion
	}
}
