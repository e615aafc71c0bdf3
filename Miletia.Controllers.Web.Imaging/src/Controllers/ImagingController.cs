/*
 * Serves partial views for two imaging command forms, the general one and the Vxl one, to users in
 * the singleView_right role. GET actions render a blank command. POST actions that require an
 * anti-forgery token pass the bound command to the base AddCommand or EditCommand and then render
 * it back, while the View actions only render the posted command. Every action sets a single-view
 * flag in ViewData before rendering. GetView maps a command's GUID to the route of the action that
 * renders it.
 */
namespace Miletia.Controllers.Web.Imaging.Controllers
{
    using Common;
    using Miletia.Common.Command;
    using Miletia.Common.Commands.Imaging;
    using Miletia.Common.Models;
    using Miletia.Manager.Common.Domain.Tasks;
    using System;
    using System.Runtime.InteropServices;
    using System.Web.Mvc;

    [Guid("EE1A9951-73EC-4286-B788-D07C337CDB9C")]
    public class ImagingController : WebController, IControllerCommand
    {
        public ImagingController() : base((string) null)
        {
        }

        [AcceptVerbs(HttpVerbs.Get), Authorize(Roles="singleView_right")]
        public ActionResult HomeImaging()
        {
            return base.PartialView();
        }

        [AcceptVerbs(HttpVerbs.Post), Authorize(Roles="singleView_right"), ValidateAntiForgeryToken]
        public ActionResult ImagingModule(ImagingCommand command)
        {
            base.ViewData["IsSingleView"] = this.IsSingleView();
            if (((command != null) && (command.Model != null)) && !string.IsNullOrEmpty(command.Model.Sysprepset))
            {
                // Each backslash is doubled before the command is added, so C:\a is stored as
                // C:\\a; ImagingModuleView undoes this when it shows a stored command.
                command.Model.Sysprepset = command.Model.Sysprepset.Replace(@"\", @"\\");
            }
            // The command reaches AddCommand with its Sysprepset already escaped.
            base.AddCommand(command, true, false);
            return base.PartialView(command);
        }

        [AcceptVerbs(HttpVerbs.Get), Authorize(Roles="singleView_right")]
        public ActionResult ImagingModule()
        {
            base.ViewData["IsSingleView"] = this.IsSingleView();
            return base.PartialView(new ImagingCommand());
        }

        [AcceptVerbs(HttpVerbs.Post), Authorize(Roles="singleView_right")]
        public ActionResult ImagingModuleView(ImagingCommand command)
        {
            // Forced to true here, while the other actions ask IsSingleView().
            base.ViewData["IsSingleView"] = true;
            if (((command != null) && (command.Model != null)) && !string.IsNullOrEmpty(command.Model.Sysprepset))
            {
                // Each doubled backslash becomes one again, so C:\\a shows as C:\a in the form.
                command.Model.Sysprepset = command.Model.Sysprepset.Replace(@"\\", @"\");
            }
            return this.PartialView("ImagingModule", command);
        }

        /// <summary>
        /// Hides the base CheckCommand with an empty body, so calls made through this type do
        /// nothing.
        /// </summary>
        [NonAction]
        public new void CheckCommand(ICommand<IModelCommand> command, Guid webGuid, CommandResponsePoco commmandReponse)
        {
        }

        [NonAction]
        public string GetView(ICommand command)
        {
            string str = string.Empty;
            // The GUID is upper-cased before matching, so a case matches only if its constant is
            // written in upper case; any other GUID returns an empty string.
            switch (command.CommandGuid.ToString().ToUpper())
            {
                case ImagingVxlCommand.GUID:
                    str = "/Imaging/ImagingVxlModule";
                    break;

                case ImagingCommand.GUID:
                    str = "/Imaging/ImagingModule";
                    break;
            }
            return str;
        }

        [AcceptVerbs(HttpVerbs.Post), Authorize(Roles="singleView_right"), ValidateAntiForgeryToken]
        public ActionResult ImagingVxlModule(ImagingVxlCommand command)
        {
            base.ViewData["IsSingleView"] = this.IsSingleView();
            base.AddCommand(command, true, false);
            return base.PartialView(command);
        }

        [AcceptVerbs(HttpVerbs.Get), Authorize(Roles="singleView_right")]
        public ActionResult ImagingVxlModule()
        {
            base.ViewData["IsSingleView"] = this.IsSingleView();
            return base.PartialView(new ImagingVxlCommand());
        }

        [AcceptVerbs(HttpVerbs.Post), Authorize(Roles="singleView_right"), ValidateAntiForgeryToken]
        public ActionResult ImagingVxlModuleEdit(ImagingVxlCommand command)
        {
            base.ViewData["IsSingleView"] = this.IsSingleView();
            // Goes through EditCommand instead of AddCommand, then renders the command with the
            // ImagingVxlModule view.
            base.EditCommand(command);
            return this.PartialView("ImagingVxlModule", command);
        }

        [AcceptVerbs(HttpVerbs.Post), Authorize(Roles="singleView_right")]
        public ActionResult ImagingVxlModuleView(ImagingVxlCommand command)
        {
            base.ViewData["IsSingleView"] = this.IsSingleView();
            return this.PartialView("ImagingVxlModule", command);
        }
    }
}
