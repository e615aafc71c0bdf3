/*
 * Drives the persistence (maintenance) mode module. PersistanceModule decides which of the start
 * and end commands may be offered, from either the current task's commands or the selected agent's
 * state. The two POST actions add the posted command to the task through AddCommand. GetView and
 * CheckCommand are marked NonAction, so routing never reaches them: GetView maps either command
 * GUID to the module view, and CheckCommand fills the command's model and sets the response's
 * Persisted flag from the assigned agent's write filter data.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Mvc;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Web.Manager.Models;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Dao.Repository.Common;

namespace Miletia.Web.Manager.Controllers
{
	/// <summary>
	/// Controlleur du Persistance code
	/// </summary>
    [Guid("052937E6-C596-42D9-84E4-F88928F1218C")]
	public class PersistanceController : WebController, IControllerCommand
	{
		/// <summary>
		/// Get de la persistance
		/// </summary>
		/// <returns></returns>
		[OutputCache(Duration = 1, VaryByParam = "*")]
		[HttpGet]
		[Authorize(Roles = "multiView_right,singleView_right")]
		public ActionResult PersistanceModule()
		{
			TaskPoco currentTask = GetCurrentTaskWeb();

			// Counts the start and end commands the current task already holds; these counts are
			// only used when no agent is selected.
			int maintenanceModeStartCount = currentTask.Commands.Count(p => p.BinaryCommand.CommandGuid == Guid.Parse(StartPersistantModeCommand.GUID));
			int maintenanceModeEndCount = currentTask.Commands.Count(p => p.BinaryCommand.CommandGuid == Guid.Parse(EndPersistantModeCommand.GUID));

			Guid agentGuid = GetCurrentAgentIdentifier();
			// With no agent the task contents decide. Example: start count 0 allows a start only;
			// start 1 and end 0 allows an end only; start 1 and end 1, or start 2, allows neither.
			if (agentGuid == Guid.Empty)
			{
				ViewData["CanAddStartMaintenance"] = maintenanceModeStartCount == 0;
				ViewData["CanAddEndMaintenance"] = maintenanceModeStartCount == 1 && maintenanceModeEndCount == 0;
			}
			else
			{
                // With an agent selected, its IsInPersistance flag alone decides, so exactly one
                // of the two commands is offered.
                AgentPoco agentPoco = new DaoFactory().CreateDaoAgent(Transaction).Get(agentGuid);

				if (agentPoco.IsInPersistance)
				{
					ViewData["CanAddStartMaintenance"] = false;
				    ViewData["CanAddEndMaintenance"] = true;
                }
				else
				{				
					ViewData["CanAddStartMaintenance"] = true;
					ViewData["CanAddEndMaintenance"] = false;
				}
			}

			return PartialView();
		}

		/// <summary>
		/// Demarre la persistance
		/// </summary>
		/// <param name="command"></param>
		[HttpPost]
		[ValidateAntiForgeryToken]
		[Authorize(Roles = "multiView_right,singleView_right")]
		public void StartPersistanceModule(StartPersistantModeCommand command)
		{
            // Replaces any posted model, so the start command always carries DisplayInstallScreen
            // set to true.
            command.Model = new StartPersistantModeModel() { DisplayInstallScreen = true };

            AddCommand(command, false, false);
		}

		/// <summary>
		/// Arret de la persistance
		/// </summary>
		/// <param name="command"></param>
		[HttpPost]
		[ValidateAntiForgeryToken]
		[Authorize(Roles = "multiView_right,singleView_right")]
		public void EndPersistanceModule(EndPersistantModeCommand command)
		{
			AddCommand(command, false, false);
		}

		/// <summary>
		/// The maintenance (persistence) start and end commands are edited in the module view.
		/// </summary>
		[NonAction]
		public string GetView(Miletia.Common.Command.ICommand command)
		{
			// The switch compares the upper-case GUID text with the constants, so a case label
			// matches only if its constant is written in upper case; any other command gets an
			// empty view path.
			switch (command.CommandGuid.ToString().ToUpper())
			{
				case StartPersistantModeCommand.GUID:
				case EndPersistantModeCommand.GUID:
					return "/Persistance/PersistanceModule";
			}
			return string.Empty;
		}

		/// <summary>
		/// Verifie si le mode persistance doit etre demarré ou arreté
		/// </summary>
		/// <param name="command"></param>
		/// <param name="webGuid"></param>
		 [NonAction]
		public void CheckCommand(Miletia.Common.Command.ICommand<IModelCommand> command, Guid webGuid, CommandResponsePoco commandResponse)
		{
			// Only start and end commands are handled; for any other command both the command and
			// the response stay untouched.
			if (command is StartPersistantModeCommand)
			{
				// A start command may arrive with no model; one is created so that Reboot can be
				// set below.
				if (((StartPersistantModeCommand)command).Model == null)
				{
					((StartPersistantModeCommand)command).Model = new StartPersistantModeModel();
				}

				// Persisted copies Taken when the agent is already in persistence or reports FBWF,
				// UWF or NONE as its write filter type; for any other type, such as NOT_AVAILABLE,
				// it is false.
				if (commandResponse.TaskAssigned.Agent.IsInPersistance ||
					 commandResponse.TaskAssigned.Agent.WriteFilterType == "FBWF" ||
					 commandResponse.TaskAssigned.Agent.WriteFilterType == "UWF" ||
					 commandResponse.TaskAssigned.Agent.WriteFilterType == "NONE")
				{
					commandResponse.Persisted = commandResponse.Taken;
				}
				else
				{
					commandResponse.Persisted = false;
				}

				// Reboot is only ever set to true here, never cleared, so a model that already has
				// Reboot true keeps it.
				if (commandResponse.TaskAssigned.Agent.WriteFilterState)
				{
					 ((StartPersistantModeCommand)command).Model.Reboot = true;
				}
			}
			else if (command is EndPersistantModeCommand)
			{
				// Takes the type of the first write filter whose NextState is true. If none has
				// it, the agent's WriteFilterType is used, unless that is NONE, NOT_AVAILABLE or
				// NOT_INSTALLED.
				string writeFilterTypeEndPersitance = null;

				foreach (WriteFilterPoco writeFilter in commandResponse.TaskAssigned.Agent.WriteFilters)
				{
					if (writeFilter.NextState)
					{
						writeFilterTypeEndPersitance = writeFilter.Type;
						break;
					}
				}

                if (string.IsNullOrEmpty(writeFilterTypeEndPersitance) &&
					commandResponse.TaskAssigned.Agent.WriteFilterType != "NONE" &&
					commandResponse.TaskAssigned.Agent.WriteFilterType != "NOT_AVAILABLE" &&
					commandResponse.TaskAssigned.Agent.WriteFilterType != "NOT_INSTALLED")
				{
					writeFilterTypeEndPersitance = commandResponse.TaskAssigned.Agent.WriteFilterType;
				}

				((EndPersistantModeCommand)command).Model = new EndPersistantModeModel()
				{
					Reboot = writeFilterTypeEndPersitance != null && commandResponse.TaskAssigned.Agent.WriteFilterState == false,
					RestoreWriteFilter = writeFilterTypeEndPersitance != null,
					WriteFilterType = writeFilterTypeEndPersitance,
					Shell = commandResponse.TaskAssigned.Agent.DefaultShell
				};

				// Unlike the start branch, the end branch marks the response persisted and sets
				// IsInPersistanceFuture on the agent object whatever Taken holds.
				commandResponse.TaskAssigned.Agent.IsInPersistanceFuture = true;
				commandResponse.Persisted = true;
			}
		}
	}
}
