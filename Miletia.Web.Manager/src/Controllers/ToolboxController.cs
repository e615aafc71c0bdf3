/*
 * Serves the toolbox's partial views and queues the commands they submit: sleep, free space, agent
 * command queue flush, and screen lock and unlock. Each of the first three modules follows the
 * same sequence. A GET renders its partial with a new command. The View POST re-renders a posted
 * command. The Edit POST passes the command through EditCommand and then re-renders it. An
 * anti-forgery-checked POST hands the command to AddCommand. CheckCommand and GetView are marked
 * NonAction so routing never exposes them. They fill in unlock details from a command response and
 * map command GUIDs to view paths.
 */
using System;
using System.Runtime.InteropServices;
using System.Web.Mvc;
using Miletia.Common.Command;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.InstallScreen;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.InstallScreen;
using Miletia.Controllers.Web.Common;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Web.Manager.Controllers
{
    [Guid("41126C2E-922A-4ED6-AC7D-B6BB08ED77DB")]
    public class ToolboxController : WebController, IControllerCommand
    {
        public ToolboxController() : base(null)
        {
        }

        #region SleepModule

        /// <summary>
        /// Méthode de l'autoSleep
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult SleepModule()
        {
            // The GET starts from a freshly constructed command, so the form opens with that
            // command's default values.
            return PartialView(new SleepCommand());
        }

        [HttpPost]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult SleepModuleView(SleepCommand command)
        {
            // Re-renders the posted command without changing it, so the form shows what the client
            // sent.
            return PartialView("SleepModule", command);
        }

        [HttpPost]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult SleepModuleEdit(SleepCommand command)
        {
            // EditCommand works on the posted instance before the same partial renders it, so the
            // view reflects whatever EditCommand changed.
            EditCommand(command);
            return PartialView("SleepModule", command);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public void SleepModule(SleepCommand command)
        {
            // Returns void, so the client gets no view back. The command goes to AddCommand with
            // both flags false.
            AddCommand(command, false, false);
        }

        #endregion

        #region FreeSpaceModule

        /// <summary>
        /// Méthode de FreeSpace
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult FreeSpaceModule()
        {
            return PartialView(new FreeSpaceCommand());
        }

        [HttpPost]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult FreeSpaceModuleView(FreeSpaceCommand command)
        {
            return PartialView("FreeSpaceModule", command);
        }

        [HttpPost]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult FreeSpaceModuleEdit(FreeSpaceCommand command)
        {
            EditCommand(command);
            return PartialView("FreeSpaceModule", command);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public void FreeSpaceModule(FreeSpaceCommand command)
        {
            // Same queueing call as the sleep module, with the same two false flags.
            AddCommand(command, false, false);
        }

        #endregion


        #region FlushAgentCommandQueueModule

        /// <summary>
        /// Méthode de Flush File d'attente
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult FlushAgentCommandQueueModule()
        {
            return PartialView(new FlushAgentCommandQueueCommand());
        }

        [HttpPost]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult FlushAgentCommandQueueModuleView(FlushAgentCommandQueueCommand command)
        {
            return PartialView("FlushAgentCommandQueueModule", command);
        }

        [HttpPost]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult FlushAgentCommandQueueModuleEdit(FlushAgentCommandQueueCommand command)
        {
            EditCommand(command);
            return PartialView("FlushAgentCommandQueueModule", command);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public void FlushAgentCommandQueueModule(FlushAgentCommandQueueCommand command)
        {
            // Replaces any posted model with a new empty one before queueing, so client-supplied
            // model values never reach AddCommand.
            command.Model = new FlushAgentCommandQueueModel();
            AddCommand(command, false, false);
        }

        #endregion        

        #region LockScreenModule

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public void ShowLockScreenModule(LockScreenCommand command)
        {
            // Lock requests always carry ShowLockScreen true and ReplaceShell false, whatever the
            // client posted in the model.
            command.Model = new LockScreenModel() { ShowLockScreen = true , ReplaceShell = false};

            AddCommand(command, false, false);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public void UnLockScreenModule(LockScreenCommand command)
        {
            // Unlock leaves RestoreShell unset here. CheckCommand fills it in later from the
            // assigned agent's default shell.
            command.Model = new LockScreenModel() { ShowLockScreen = false };
            AddCommand(command, false, false);
        }

        #endregion

        [NonAction]
        public void CheckCommand(ICommand<IModelCommand> command, Guid webGuid, CommandResponsePoco commandResponse)
        {
            if (command is LockScreenCommand)
            {
                var lockScreenCommand = command as LockScreenCommand;

                // Only an unlock command with a model (ShowLockScreen false) is changed. A lock
                // command or a null model passes through untouched. TaskAssigned and Agent are
                // dereferenced without a null check.
                if (lockScreenCommand.Model != null && !lockScreenCommand.Model.ShowLockScreen)
                {
                    lockScreenCommand.Model.RestoreShell = commandResponse.TaskAssigned.Agent.DefaultShell;
                }
            }
        }

        [NonAction]
        public string GetView(ICommand command)
        {
            string view = string.Empty;
            // The GUID is turned into its default hyphenated string and uppercased, so each GUID
            // constant must use that exact uppercase hyphenated form to match.
            switch (command.CommandGuid.ToString().ToUpper())
            {
                case SleepCommand.GUID:
                    view = "/Toolbox/SleepModule";
                    break;
                case FreeSpaceCommand.GUID:
                    view = "/Toolbox/FreeSpaceModule";
                    break;               
                case FlushAgentCommandQueueCommand.GUID:
                    view = "/Toolbox/FlushAgentCommandQueueModule";
                    break;
            }
            // Any command without a case returns an empty string, lock screen commands included.
            return view;
        }

    }
}
