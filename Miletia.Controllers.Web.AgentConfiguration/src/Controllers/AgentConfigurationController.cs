/*
 * Serves the agent configuration module as MVC partial views. The GET action loads the current
 * agent through the DAO inside this controller's transaction and converts it with the manager
 * adapter. It falls back to fixed defaults when no configuration results, then copies the values
 * into a command's model for the view. The POST actions re-render a posted command, pass it to
 * EditCommand, or pass it to AddCommand, and each renders the same module view. GetView maps a
 * command back to that view by its GUID.
 */
using System;

using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Adapter;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Controllers.Web.AgentConfiguration.Controllers {
    using System.Web.Mvc;

    [System.Runtime.InteropServices.Guid("FCBB2B80-DBC8-49D0-95ED-2CD2F03993E2")]
    public class AgentConfigurationController : WebController, IControllerCommand {
        public AgentConfigurationController() : base(default(string)) {
        }

        #region Actions

        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult HomeAdministration() {
            return this.PartialView();
        }

        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult AgentConfigurationModule() {
            AgentConfigurationBase config = null;
            // The lookup uses the current agent identifier; a null agent skips extraction
            // entirely.
            AgentPoco agentPoco = new DaoFactory().CreateDaoAgent(this.Transaction).Get(this.GetCurrentAgentIdentifier());
            if (agentPoco != null)
            {
                config = AdapterFactory.GetManagerAdapter(agentPoco, this.Transaction)
                    .Extract<AgentPoco, AgentConfigurationBase>(agentPoco);
            }
            // Reached both when no agent record exists and when the adapter returns null, so the
            // view always gets a configuration.
            if (config == null)
            {
                config = new AgentConfigurationBase
                {
                    InventoryEnabled = true,
                    SynchronisationPort = 7270,
                    EnlistmentPort = 9999,
                    HelloSleepMax = 30
                };
            }
            AgentConfigurationCommand command = new AgentConfigurationCommand();
            // Only these five values reach the view; in the default case HelloSleepMin keeps
            // whatever AgentConfigurationBase initialises it to.
            command.Model = new AgentConfigurationModel
            {
                InventoryEnabled = config.InventoryEnabled,
                SynchronisationPort = config.SynchronisationPort,
                EnlistmentPort = config.EnlistmentPort,
                HelloSleepMax = config.HelloSleepMax,
                HelloSleepMin = config.HelloSleepMin
            };
            return this.PartialView(command);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult AgentConfigurationModuleView(AgentConfigurationCommand command) {
            // Persists nothing and renders the posted command back through the module view named
            // explicitly.
            return this.PartialView("AgentConfigurationModule", command);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        [ValidateAntiForgeryToken]
        public ActionResult AgentConfigurationModuleEdit(AgentConfigurationCommand command) {
            // EditCommand returns nothing here, so the view always redisplays the submitted
            // command.
            this.EditCommand(command);

            return this.PartialView("AgentConfigurationModule", command);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        [ValidateAntiForgeryToken]
        public ActionResult AgentConfigurationModule(AgentConfigurationCommand command) {
            // The two flags go to the base AddCommand as given, and the view is chosen by this
            // action's name.
            this.AddCommand(command, true, false);
            return this.PartialView(command);
        }

        #endregion Actions

        #region Public methods

        [NonAction]
        public void CheckCommand(ICommand<IModelCommand> command, Guid webGuid, CommandResponsePoco commmandReponse) {
            
        }

        [NonAction]
        public string GetView(ICommand command) {
            string view = string.Empty;
            // Guid.ToString() gives lowercase hex, so upper-casing it lets it match an upper-case
            // GUID constant; any other command returns an empty view path.
            if (command.CommandGuid.ToString().ToUpper() == AgentConfigurationCommand.GUID) view = "/AgentConfiguration/AgentConfigurationModule";
            return view;
        }

        #endregion Public methods
    }
}
