/*
 * Serves the partial views for two device-security command forms: device accounts and autologon.
 * The GET actions load the current agent through the DAO and pull its Autologon settings through a
 * manager adapter to fill the view data or the model. The POST actions pass commands to the base
 * class's AddCommand or EditCommand and re-render the same partial view. Autologon passwords are
 * cleared before rendering unless the model marks them as being updated. Two non-action members
 * follow: CheckCommand adds trailing MAC digits to a device account password, and GetView maps a
 * command GUID to its view path.
 */
using System;
using System.Web.Mvc;
using Miletia.Controllers.Web.Common;
using Miletia.Common.Models;
using Miletia.Common.Command;
using Miletia.Common.Commands.Monitoring;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Dao.Adapter;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Miletia.Common.Commands.DeviceSecurity;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Commands;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Controllers.Web.DeviceSecurity.Controllers
{
    [Guid("E941CA16-A0DB-4859-A300-B1A4A2325250")]
    public class DeviceAccountsController : WebController, IControllerCommand
    {        
        public DeviceAccountsController() : base((string)null)
        {
        }

        [HttpGet]
        [Authorize(Roles = "multiView_right,singleView_right")]
        /// <summary>
        /// Show DeviceAccount module.
        /// </summary>
        public ActionResult DeviceAccountModule()
        {
            // When no agent is found, all three ViewData entries stay null and the view gets an
            // empty command.
            AgentPoco agentPoco = new DaoFactory().CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());
            Autologon autologonModel = new Autologon();
            ViewData["MacAddress"] = null;
            ViewData["Users"] = null;
            ViewData["Administrators"] = null;

            if (agentPoco != null)
            {
                String mac = String.Empty;
                // The MAC is read from the agent itself, but only if the agent has at least one
                // network; otherwise the view receives an empty string.
                if(agentPoco.Networks != null && agentPoco.Networks.Count > 0)
                {
                    mac = agentPoco.MacAddress;
                }

                // The Users and Administrators lists offered by the view come from the agent's
                // extracted autologon settings.
                autologonModel = AdapterFactory.GetManagerAdapter(agentPoco, Transaction).Extract<AgentPoco, Autologon>(agentPoco);
            
                ViewData["MacAddress"] = mac;
                ViewData["Users"] = autologonModel.Users;
                ViewData["Administrators"] = autologonModel.Administrators;
            }

            DeviceAccountCommand command = new DeviceAccountCommand();
            command.Model = new DeviceAccountModel();

            return PartialView(command);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right,singleView_right")]
        /// <summary>
        /// Add new device account command
        /// </summary>
        /// <param name="command"></param>
        public ActionResult DeviceAccountModule(DeviceAccountCommand command)
        {
            // In single view, generation is forced to None, so CheckCommand leaves the password
            // unchanged.
            if (WebUtils.IsSingleView(this.Request))
            {
                command.Model.PasswordGeneration = DeviceAccountModel.PasswordType.None;
            }

            AddCommand(command, true, false);
            return PartialView(command);
        }

        [HttpPost]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult DeviceAccountModuleView(DeviceAccountCommand command)
        {
            // This only re-renders the posted command in edit mode, with an empty MAC; it does not
            // load the agent.
            ViewData["IsEditMode"] = "True";
            ViewData["MacAddress"] = "";

            return PartialView("DeviceAccountModule", command);
        }

        [HttpPost]
        [Authorize(Roles = "multiView_right,singleView_right")]
        /// <summary>
        /// Init edit process.
        /// </summary>
        /// <param name="command"></param>
        public ActionResult DeviceAccountModuleEdit(DeviceAccountCommand command)
        {
            EditCommand(command);
            return PartialView("DeviceAccountModule", command);
        }

        [HttpGet]
        [Authorize(Roles = "multiView_right,singleView_right")]
        /// <summary>
        /// Show the autologon module.
        /// </summary>
        public ActionResult AutoLogonModule()
        {
            AutoLogonCommand command = new AutoLogonCommand();
            Guid agentIdentifier = GetCurrentAgentIdentifier();
            // An empty agent identifier gives a blank Autologon model, and no database lookup is
            // made.
            if (agentIdentifier == Guid.Empty)
            {
                command.Model = new Autologon();
            }
            else
            {
                AgentPoco agentPoco = daoFactory.CreateDaoAgent(Transaction).Get(agentIdentifier);
                if (agentPoco == null)
                {
                    // An identifier with no stored agent fails the request here, instead of
                    // rendering a blank form.
                    throw new NHibernate.ObjectNotFoundException(agentIdentifier, typeof(AgentPoco));
                }

                IManagerAdapter adapter = AdapterFactory.GetManagerAdapter(agentPoco, Transaction);
                command.Model = adapter.Extract<AgentPoco, Autologon>(agentPoco);

                // The stored password is cleared so it is never written into the rendered form.
                if (!String.IsNullOrWhiteSpace(command.Model.DefaultPassword))
                {
                    // Removed the password for passing by view 
                    command.Model.DefaultPassword = null;
                }
            }

            return PartialView(command);
        }

        [HttpPost]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult AutoLogonModuleView(AutoLogonCommand command)
        {
            // A posted password is kept only when the user has flagged it for update; otherwise it
            // is dropped before re-rendering.
            if (!String.IsNullOrWhiteSpace(command.Model.DefaultPassword) && !command.Model.UpdatePassword)
            {
                // Removed the password for passing by view if it is edited. 
                command.Model.DefaultPassword = null;
            }

            return PartialView("AutoLogonModule", command);
        }

        [HttpPost]
        [Authorize(Roles = "multiView_right,singleView_right")]
        /// <summary>
        /// Init edit process.
        /// </summary>
        /// <param name="command"></param>
        public ActionResult AutoLogonModuleEdit(AutoLogonCommand command)
        {
            // Any non-blank password counts as a change; a blank one leaves UpdatePassword as it
            // was posted.
            if (!String.IsNullOrWhiteSpace(command.Model.DefaultPassword))
            {
                command.Model.UpdatePassword = true;
            }

            EditCommand(command);
            return PartialView("AutoLogonModule", command);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right,singleView_right")]
        /// <summary>
        /// Add new autologon command
        /// </summary>
        /// <param name="command"></param>
        public ActionResult AutoLogonModule(AutoLogonCommand command)
        {
            // As in the edit action, typing a password implies UpdatePassword, so the new value is
            // applied when the command is added.
            if (!String.IsNullOrWhiteSpace(command.Model.DefaultPassword))
                command.Model.UpdatePassword = true;

            AddCommand(command, true, false);
            return PartialView(command);
        }

        /// <summary>
        /// Verify if the password need generate for the agent
        /// </summary>
        /// <param name="command"></param>
        /// <param name="webGuid"></param>
        /// <param name="commmandReponse"></param>
        [NonAction]
        public void CheckCommand(ICommand<IModelCommand> command, Guid webGuid,
            CommandResponsePoco commmandReponse)
        {
            if (command is DeviceAccountCommand)
            {
                DeviceAccountModel model = command.Model as DeviceAccountModel;
                if (model != null && model.PasswordGeneration != DeviceAccountModel.PasswordType.None)
                {
                    // The colons are removed first, so a MAC of 00:1A:2B:3C:4D:5E becomes
                    // 001A2B3C4D5E; with NumberDigits 4, the last four characters are 4D5E.
                    // NumberDigits must lie between 0 and the stripped length, or Substring
                    // throws.
                    String mac = commmandReponse.TaskAssigned.Agent.MacAddress.Replace(":", "");
                    // With the sample MAC and password "abc", Front produces "abc4D5E", and any
                    // other generation type produces "4D5Eabc".
                    if (model.PasswordGeneration == DeviceAccountModel.PasswordType.Front)
                    {
                        model.Password += mac.Substring(mac.Length - model.NumberDigits);
                    }
                    else
                    {
                        model.Password = mac.Substring(mac.Length - model.NumberDigits) + model.Password;
                    }
                }
            }
        }

        [NonAction]
        public String GetView(ICommand command)
        {
            string viewName = string.Empty;

            // Case labels match only if the GUID constants are written in upper-case hyphenated
            // form; an unknown command falls through and returns an empty view name.
            switch (command.CommandGuid.ToString().ToUpper())
            {
                case DeviceAccountCommand.GUID:
                    viewName = "/DeviceAccounts/DeviceAccountModule";
                    break;

                case AutoLogonCommand.GUID:
                    viewName = "/DeviceAccounts/AutoLogonModule";
                    break;
            }

            return viewName;
        }
    }
}
