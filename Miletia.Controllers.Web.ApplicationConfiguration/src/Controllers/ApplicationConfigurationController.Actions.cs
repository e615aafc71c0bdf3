using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Mvc;
using Miletia.Common.Command;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Models;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.FileTransfer.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Controllers.Web.ApplicationConfiguration.Controllers
{
    /// <summary>
    /// Application configuration modules: installers, command lines, applications and connections,
    /// and deployment of a winget package version to devices from their inventory.
    /// </summary>
    [Guid("B48B8E7A-DFB3-496E-815C-57E2E1B99C43")]
    public partial class ApplicationConfigurationController : WebController, IControllerCommand
    {
        private readonly IFileTransferUtilsWrapper _fileTransferUtils;
        private readonly IWingetUtilsWrapper _wingetUtils;

        public ApplicationConfigurationController() : this(ApplicationConfigurationControllerConfiguration.Default)
        {
        }

        public ApplicationConfigurationController(ApplicationConfigurationControllerConfiguration config) : base(config)
        {
            _fileTransferUtils = config.FileTransferUtils;
            _wingetUtils = config.WingetUtils;
        }

        #region Actions

        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult HomeApplicationConfiguration()
        {
            return PartialView();
        }

        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult ManageApplicationModule()
        {
            return PartialView(new ManageApplicationCommand { Model = new ManageApplicationModel() });
        }

        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult ManageApplicationModuleView(ManageApplicationCommand command)
        {
            return PartialView("ManageApplicationModule", command);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        [ValidateAntiForgeryToken]
        public ActionResult ManageApplicationModuleEdit(ManageApplicationCommand command)
        {
            EditCommand(command);
            return PartialView("ManageApplicationModule", command);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        [ValidateAntiForgeryToken]
        public ActionResult ManageApplicationModule(ManageApplicationCommand command)
        {
            AddCommand(command, true, false);
            return PartialView(command);
        }

        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult LaunchCmdModule()
        {
            return PartialView(new LaunchCmdCommand { Model = new LaunchCmdModel() });
        }

        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult LaunchCmdModuleView(LaunchCmdCommand command)
        {
            return PartialView("LaunchCmdModule", command);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        [ValidateAntiForgeryToken]
        public ActionResult LaunchCmdModuleEdit(LaunchCmdCommand command)
        {
            EditCommand(command);
            return PartialView("LaunchCmdModule", command);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        [ValidateAntiForgeryToken]
        public ActionResult LaunchCmdModule(LaunchCmdCommand command)
        {
            AddCommand(command, true, false);
            return PartialView(command);
        }

        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult LaunchApplicationModule()
        {
            return PartialView(new LaunchApplicationCommand { Model = new LaunchApplicationModel() });
        }

        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult LaunchApplicationModuleView(LaunchApplicationCommand command)
        {
            return PartialView("LaunchApplicationModule", command);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        [ValidateAntiForgeryToken]
        public ActionResult LaunchApplicationModuleEdit(LaunchApplicationCommand command)
        {
            EditCommand(command);
            return PartialView("LaunchApplicationModule", command);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        [ValidateAntiForgeryToken]
        public ActionResult LaunchApplicationModule(LaunchApplicationCommand command)
        {
            AddCommand(command, true, false);
            return PartialView(command);
        }

        /// <summary>
        /// Publishes, to each listed device, the installer of the package version that suits its
        /// architecture and language. Returns the names of the devices no installer suits.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right")]
        public JsonResult ManageApplicationFromInventory(ManageApplicationFromInventoryDto dto)
        {
            if (dto == null || string.IsNullOrWhiteSpace(dto.PackageIdentifier) || dto.AgentIds == null || dto.AgentIds.Count == 0)
            {
                throw new LocalizedException("ApplicationConfiguration_PackageAndDevicesRequired");
            }

            dynamic manifest = _wingetUtils.GetManifest(dto.PackageIdentifier, dto.PackageVersion);
            var notDeployed = new List<string>();
            foreach (AgentPoco agent in daoFactory.CreateDaoAgent(Transaction).Get(dto.AgentIds))
            {
                // The package is already in the device's inventory, so an exe installer also gets
                // its upgrade switches (see SetInstallerModel).
                var model = new ManageApplicationModel { Name = dto.PackageName, Type = InstallType.EXEOrCustom };
                if (!FindInstallerByPriority(manifest, GetWingetArchitecture(agent), model, agent.OsLanguage))
                {
                    notDeployed.Add(agent.MachineName);
                    continue;
                }

                PublishCommand(new ManageApplicationCommand { Model = model, CommandName = $"{dto.PackageName} {dto.PackageVersion}".Trim() }, agent);
            }

            return Json(notDeployed);
        }

        #endregion Actions

        #region IControllerCommand

        [NonAction]
        public void CheckCommand(ICommand<IModelCommand> command, Guid webGuid, CommandResponsePoco commandResponse)
        {
            _fileTransferUtils.CheckFileTransferCommand(command, webGuid, commandResponse);
        }

        [NonAction]
        public string GetView(ICommand command)
        {
            string view = string.Empty;
            switch (command.CommandGuid.ToString().ToUpper())
            {
                case ManageApplicationCommand.GUID:
                    view = "/ApplicationConfiguration/ManageApplicationModule";
                    break;
                case LaunchCmdCommand.GUID:
                    view = "/ApplicationConfiguration/LaunchCmdModule";
                    break;
                case LaunchApplicationCommand.GUID:
                    view = "/ApplicationConfiguration/LaunchApplicationModule";
                    break;
            }
            return view;
        }

        #endregion IControllerCommand

        /// <summary>
        /// An installer's own type overrides the type its manifest gives all its installers.
        /// </summary>
        private static bool IsTypeMatched(string type, string manifestType, string installerType)
        {
            return string.Equals(installerType ?? manifestType, type, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The winget name of the device's architecture from its inventory ("x64" or "x86").
        /// </summary>
        private static string GetWingetArchitecture(AgentPoco agent)
        {
            return agent.Inventory?.OperatingSystem?.Architecture == OsArchitecture._32_Bit ? "x86" : "x64";
        }
    }
}
