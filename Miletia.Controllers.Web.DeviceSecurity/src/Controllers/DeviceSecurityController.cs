/*
 * Serves the device-security panels (USB, user restrictions, RAM drive, certificate deployment,
 * firewall and update checks) as partial views, and turns posted forms into commands for the
 * current agent. Most modules follow one pattern: a GET reads the current agent's stored record
 * through an adapter to prefill a model, falling back to a fresh model. Separate POST actions then
 * re-render the posted command (View), pass it to EditCommand (Edit) or pass it to AddCommand
 * (add). The two IControllerCommand methods are called outside of routing, to adjust a command
 * against its response and to map a command back to its panel route.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.Mvc;
using Miletia.Common;
using Miletia.Common.Command;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Controllers.Web.Common;
using Miletia.Common.Commands.DeviceSecurity;
using Miletia.Common.Models;
using Miletia.Dao;
using Miletia.Dao.Adapter;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Tasks;
using Newtonsoft.Json;
using Miletia.Common.Commands.PatchManagement;
using Miletia.Common.Models.PatchManagement;
using Miletia.FileTransfer.Utils;
using FirewallCommand = Miletia.Common.Commands.DeviceSecurity.FirewallCommand;


namespace Miletia.Controllers.Web.DeviceSecurity.Controllers
{
    [Guid("AF172352-A0D1-4740-BA17-B4062A4B9B8F")]
    public class DeviceSecurityController : WebController, IControllerCommand
    {
        public DeviceSecurityController() : base(default(string))
        {
        }

        #region Default

        /// <summary>
        /// Authorize with a comma-separated role list admits a user who holds either role; every
        /// action here uses the same pair.
        /// </summary>
        [HttpGet, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult HomeSecurity()
        {
            return PartialView();
        }

        #endregion

        #region Usb

        [HttpGet, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult UsbModule()
        {
            UsbModel model = null;

            // The agent comes from GetCurrentAgentIdentifier, so this panel always reflects the
            // agent currently selected in the session context.
            var agentPoco = new DaoFactory().CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());

            if (agentPoco != null)
            {
                model = AdapterFactory.GetManagerAdapter(agentPoco, Transaction).Extract<AgentPoco, UsbModel>(agentPoco);
            }

            // Covers both a missing agent and an adapter that returns null, so the view always
            // receives a non-null model.
            if (model == null)
            {
                model = new UsbModel();
            }

            var command = new UsbCommand { Model = model };
            return PartialView(command);
        }

        /// <summary>
        /// Re-renders the posted command without saving it, which keeps whatever the user typed; it
        /// has no anti-forgery check, unlike the actions that call EditCommand or AddCommand.
        /// </summary>
        [HttpPost, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult UsbModuleView(UsbCommand command)
        {
            return PartialView("UsbModule", command);
        }

        [ValidateAntiForgeryToken, HttpPost, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult UsbModuleEdit(UsbCommand command)
        {
            EditCommand(command);
            return PartialView("UsbModule", command);
        }



        [ValidateAntiForgeryToken, HttpPost, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult UsbModule(UsbCommand command)
        {
            // A post with no bound model still gets an empty one, so AddCommand and the view never
            // see a null Model.
            if(command.Model == null)
            {
                command.Model = new UsbModel();
            }

            AddCommand(command);

            return PartialView(command);
        }

        #endregion

        #region Users Restrictions

        [HttpGet, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult UserRestrictionsModule()
        {
            // The model starts empty and gains one entry per stored user restriction, so an agent
            // with no restrictions, or no agent at all, yields an empty list rather than null.
            UsersRestrictionsModel model = new UsersRestrictionsModel();

            var agentPoco = new DaoFactory().CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());
            if (agentPoco != null)
            {
                foreach (var userRestrictionPoco in agentPoco.UserRestrictions)
                {
                    // The adapter is fetched again for each restriction; it is keyed on the agent,
                    // so every item goes through the same agent's adapter.
                    model.Add(AdapterFactory.GetManagerAdapter(agentPoco, Transaction).Extract<UserRestrictionPoco, UserRestrictionModel>(userRestrictionPoco));
                }
            }

            var command = new UsersRestrictionsCommand { Model = model };
            return PartialView(command);
        }

        [ValidateAntiForgeryToken, HttpPost, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult UserRestrictionsModule(UsersRestrictionsCommand command)
        {
            if (command.Model == null)
            {
                command.Model = new UsersRestrictionsModel();
            }

            AddCommand(command);

            return PartialView(command);
        }

        #endregion

        #region RamDrive

        [HttpGet, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult RamDriveModule()
        {
            RamDriveModel model = null;

            var agentPoco = new DaoFactory().CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());

            if (agentPoco != null)
            {
                model = AdapterFactory.GetManagerAdapter(agentPoco, Transaction).Extract<AgentPoco, RamDriveModel>(agentPoco);
            }

            if (model == null)
            {
                // Default used when nothing is stored: 33554432 is 32 × 1048576, the same scale
                // the POST actions below multiply by.
                model = new RamDriveModel { DiskSize = 33554432, DriveLetter = "Z:" };
            }
            

            var command = new RamDriveCommand { Model = model };
            return PartialView(command);
        }

        [HttpPost, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult RamDriveModuleView(RamDriveCommand command)
        {
            return PartialView("RamDriveModule", command);
        }

        [ValidateAntiForgeryToken, HttpPost, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult RamDriveModuleEdit(RamDriveCommand command)
        {
            if (command.Model != null)
            {
                // The posted size is multiplied by 1048576 before the command is stored, so a form
                // value of 32 becomes 33554432, matching the GET default. The edit and add actions
                // must scale the same way, and a value posted back through here a second time
                // would be scaled twice.
                command.Model.DiskSize = command.Model.DiskSize * 1048576;
            }

            EditCommand(command);
            return PartialView("RamDriveModule", command);
        }

        [ValidateAntiForgeryToken, HttpPost, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult RamDriveModule(RamDriveCommand command)
        {
            if (command.Model != null)
            {
                command.Model.DiskSize = command.Model.DiskSize * 1048576;
            }
            
            AddCommand(command);

            return PartialView(command);
        }

        #endregion

        #region SslInstallerModule

        [HttpGet, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult DeployCertificateModule()
        {
            var deployCert = new DeployCertificateModel();
            var command = new DeployCertificateCommand { Model = deployCert };
            return PartialView(command);
        }

        [HttpPost, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult DeployCertificateModuleView(DeployCertificateCommand command)
        {
            return PartialView("DeployCertificateModule", command);
        }

        [ValidateAntiForgeryToken, HttpPost, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult DeployCertificateModuleEdit(DeployCertificateCommand command)
        {
            EditCommand(command);
            return PartialView("DeployCertificateModule", command);
        }

        [ValidateAntiForgeryToken, HttpPost, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult DeployCertificateModule(DeployCertificateCommand command)
        {
            if (command.Model == null)
            {
                command.Model = new DeployCertificateModel();
            }
            // The model's size is copied from the stored file record named by RessourceId rather
            // than taken from the form; if no record matches, Size keeps whatever was posted.
            var ressource = new DaoFactory().CreateDaoFileBase(Transaction).Get(command.Model.RessourceId);
            if (ressource != null)
                command.Model.Size = ressource.Size;
            AddCommand(command);

            return PartialView(command);
        }
        #endregion
        #region Firewall

        [HttpGet, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult FirewallModule()
        {
            return PartialView();
        }

        [ValidateAntiForgeryToken, HttpPost, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult FirewallModule(string data, string action, string oldModel = "")
        {
            JsonResult json = null;
            FirewallRuleModel firewallRule = JsonConvert.DeserializeObject<FirewallRuleModel>(data);
            // Each call gets a new WebGuid, which is the key used below to find this command's
            // response after it is added.
            FirewallCommand command = new FirewallCommand
            {
                WebGuid = Guid.NewGuid(),
                Model = new FirewallModel()
                {
                    Rules = new List<FirewallRuleModel>() { firewallRule }
                },
                CommandName = "Firewall - " + firewallRule.Name
            };

            // An action string matching none of the cases leaves AgentActionCalled at its default
            // and still falls through to the normal AddCommand path.
            switch (action)
            {
                case "Add" :
                    command.Model.AgentActionCalled = FirewallAgentActionCalled.Add;
                    break;
                case "Delete" :
                    command.Model.AgentActionCalled = FirewallAgentActionCalled.Delete;
                    break;
                case "Edit" :
                    command.Model.AgentActionCalled = FirewallAgentActionCalled.Edit;
                    if (!string.IsNullOrWhiteSpace(oldModel))
                    {
                        FirewallRuleModel oldFirewallRule = JsonConvert.DeserializeObject<FirewallRuleModel>(oldModel);
                        // For Edit the rule list holds the new rule at index 0 and, when supplied,
                        // the previous rule at index 1.
                        command.Model.Rules.Add(oldFirewallRule);
                    }
                    break;
                case "Duplicate":
                    command.Model.AgentActionCalled = FirewallAgentActionCalled.Add;
                    // Duplicate is sent as an Add but through the three-argument AddCommand
                    // overload, and it returns null at once without looking up a response.
                    AddCommand(command, true, true);
                    return null;
            }

            AddCommand(command);

            // Reads the response that AddCommand created for this agent under the command's
            // WebGuid; this lookup only works after AddCommand has run.
            var agentPoco = daoFactory.CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());
            if (agentPoco != null)
            {
                var ret = daoFactory.CreateDaoCommandResponse(Transaction).Get(agentPoco, command.WebGuid);

                if (ret != null)
                {
                    // SerializeObject already turns the task id into JSON text, and JsonResult
                    // then serializes that string again, so the client receives a JSON string
                    // literal. Without an agent or a matching response the action returns null.
                    json = new JsonResult
                               {
                                   Data =
                                       JsonConvert.SerializeObject(ret.TaskAssigned.Task.Id)
                               };
                }
            }

            return json;
        }

        [HttpGet, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult FirewallStateModule()
        {
            // Starts with an empty rule list so the view can enumerate FirewallManagementRules
            // without a null check.
            var firewallState = new FirewallModel {FirewallManagementRules = new List<FirewallManagementRule>()};

            var command = new FirewallCommand { Model = firewallState };
            return PartialView(command);
        }

        [ValidateAntiForgeryToken, HttpPost, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult FirewallStateModule(FirewallCommand command)
        {
            AddCommand(command);
            return PartialView(command);
        }

        [HttpPost, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult FirewallStateModuleView(FirewallCommand command)
        {
            return PartialView("FirewallStateModule", command);
        }

        [ValidateAntiForgeryToken, HttpPost, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult FirewallStateModuleEdit(FirewallCommand command)
        {
            EditCommand(command);
            return PartialView("FirewallStateModule", command);
        }
        #endregion

        #region Check Updates
        [HttpGet, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult CheckUpdatesModule()
        {
            var command = new CheckWindowsUpdatesCommand();
            return PartialView(command);
        }

        [ValidateAntiForgeryToken, HttpPost, Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult CheckUpdatesModule(CheckWindowsUpdatesCommand command)
        {
            // Any posted model is replaced with a fresh one, so only the fact of the request is
            // queued, not form data.
            command.Model = new CheckWindowsUpdatesModel();
            AddCommand(command);

            return PartialView(command);
        }
        #endregion


        #region IControllerCommand
        /// <summary>
        /// NonAction keeps MVC from routing to this; it is called with the command, its web guid
        /// and the response tied to an assigned task.
        /// </summary>
        [NonAction]
        public void CheckCommand(ICommand<IModelCommand> command, Guid webGuid, CommandResponsePoco commmandReponse)
        {
            if (command is DeviceAccountCommand)
            {
                DeviceAccountModel commandModel = command.Model as DeviceAccountModel;
                // Passwords are only changed when generation is requested; a model of another type
                // or PasswordType.None is left untouched.
                if (commandModel != null && commandModel.PasswordGeneration != DeviceAccountModel.PasswordType.None)
                {
                    // Colons are stripped from the agent's MAC address before digits are taken
                    // from its end, e.g. 00:1A:2B:3C:4D:5E becomes 001A2B3C4D5E. A NumberDigits
                    // larger than the stripped length makes Substring throw.
                    string adressMac = commmandReponse.TaskAssigned.Agent.MacAddress.Replace(":", "");

                    if (commandModel.PasswordGeneration == DeviceAccountModel.PasswordType.Prefixed)
                    {
                        // Prefixed appends the MAC tail after the typed password: with
                        // NumberDigits 4, "pass" becomes "pass4D5E".
                        commandModel.Password += adressMac.Substring(adressMac.Length - commandModel.NumberDigits);
                    }
                    else
                    {
                        // Any other generation type puts the MAC tail first: "pass" becomes
                        // "4D5Epass".
                        commandModel.Password = adressMac.Substring(adressMac.Length - commandModel.NumberDigits) + commandModel.Password;
                    }
                }
            }
            else 
            {
                // Every non-account command is handed to the file-transfer check instead.
                FileTransferUtils.CheckFileTransferCommand(command, webGuid, commmandReponse);
            }
        }

        [NonAction]
        public string GetView(ICommand command)
        {
            string viewToGo = string.Empty;

            // The command GUID is upper-cased before matching, so the GUID constants are compared
            // as upper-case strings.
            switch (command.CommandGuid.ToString().ToUpper())
            {
                case FirewallCommand.GUID:
                    viewToGo = "/DeviceSecurity/FirewallStateModule";
                    break;

                case RamDriveCommand.GUID:
                    viewToGo = "/DeviceSecurity/RamDriveModule";
                    break;

                case UsbCommand.GUID:
                    viewToGo = "/DeviceSecurity/UsbModule";
                    break;

                case DeployCertificateCommand.GUID:
                    viewToGo = "/DeviceSecurity/DeployCertificateModule";
                    break;
            }
            
            // Commands with no case here, such as user restrictions or Windows update checks,
            // yield an empty string rather than a route.
            return viewToGo;
        }
        #endregion
    }
}
