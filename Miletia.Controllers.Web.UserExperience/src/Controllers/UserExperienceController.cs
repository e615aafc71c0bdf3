/*
 * An ASP.NET MVC controller that serves the partial views for configuring wallpaper, boot screen
 * and screen saver settings, open only to users in the multiView_right or singleView_right roles.
 * GET actions render each form. POST actions marked with an anti-forgery token pass the posted
 * command to the inherited AddCommand with the flags true and false, then re-render the form or
 * return empty content. The screen saver form is prefilled by loading the current agent through
 * the DAO factory and extracting its model with a manager adapter. Two non-action methods serve
 * the IControllerCommand contract: one delegates command checking to FileTransferUtils, and the
 * other maps a command GUID to a view path.
 */
using System;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.Mvc;
using Miletia.Common;
using Miletia.Common.Command;
using Miletia.Common.Commands;
using Miletia.Common.Commands.UserExperience;
using Miletia.Common.Models;
using Miletia.Common.Models.UserExperience;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Adapter;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.FileTransfer.Utils;

namespace Miletia.Controllers.Web.UserExperience.Controllers
{
    /// <summary>
    /// UserExperienceController.
    /// </summary>
    [Guid("C2F1A35C-F50D-4E0C-B670-57FFED665344")]
    public class UserExperienceController : WebController, IControllerCommand
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public UserExperienceController() : base((string)null)
        {
        }

        #region ACTION

        /// <summary>
        /// HomeUserExperience.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult HomeUserExperience()
        {
            // No model is passed, so the view renders with a null model.
            return PartialView();
        }

        /// <summary>
        /// ConfigurationWallpaperModule. (ActionResult)
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult ConfigurationWallpaperModule()
        {
            // A fresh command is passed so the wallpaper view starts from an empty, non-null
            // command.
            return PartialView(new ConfigurationWallpaperCommand());
        }

        /// <summary>
        /// ConfigurationWallpaperModuleView. (ActionResult)
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult ConfigurationWallpaperModuleView(ConfigurationWallpaperCommand command)
        {
            // The posted command is only redisplayed in the named wallpaper view; nothing is
            // queued here, unlike the token-checked POST overload.
            return PartialView("ConfigurationWallpaperModule", command);
        }

        /// <summary>
        /// ConfigurationWallpaperModuleEdit. (ActionResult)
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult ConfigurationWallpaperModuleEdit(ConfigurationWallpaperCommand command)
        {
            // The inherited EditCommand handles the command first, then the same wallpaper view is
            // shown with the command as it stands afterward.
            EditCommand(command);
            return PartialView("ConfigurationWallpaperModule", command);
        }

        /// <summary>
        /// ConfigurationWallpaperModule. (ActionResult)
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult ConfigurationWallpaperModule(ConfigurationWallpaperCommand command)
        {
            // The command is queued through the inherited AddCommand, and the view is redrawn with
            // what was posted.
            this.AddCommand(command, true, false);
            return PartialView(command);
        }

        /// <summary>
        /// ConfigurationBootScreenModule. (ActionResult)
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult ConfigurationBootScreenModule()
        {
            return PartialView();
        }

        /// <summary>
        /// ConfigurationBootScreenModule. (ActionResult)
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult ConfigurationBootScreenModule(ConfigurationBootScreenCommand command)
        {
            // A post that carries no model fields still reaches AddCommand with an empty model
            // instead of a null one.
            if (command.Model == null)
            {
                command.Model = new ConfigurationBootScreenModel();
            }
            
            this.AddCommand(command, true, false);
            // The response is an empty body rather than a view, so the caller gets no markup back.
            return Content("");
        }

        /// <summary>
        /// ConfigurationScreenSaverModule. (ActionResult)
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult ConfigurationScreenSaverModule()
        {
            // The agent is looked up by the current agent identifier within the controller's
            // Transaction, and the lookup can return null.
            AgentPoco agent = (new DaoFactory()).CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());

            ConfigurationScreenSaverModel model = new ConfigurationScreenSaverModel();

            // When no agent is found, the form falls back to the default empty model created
            // above.
            if (agent != null)
            {
                // The adapter returned for this agent converts the agent record into the screen
                // saver settings shown on the form.
                model = AdapterFactory.GetManagerAdapter(agent, Transaction).Extract<AgentPoco, ConfigurationScreenSaverModel>(agent);
            }

            ConfigurationScreenSaverCommand command = new ConfigurationScreenSaverCommand();
            command.Model = model;
            return PartialView(command);
        }

        /// <summary>
        /// ConfigurationScreenSaverModule. (ActionResult)
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public ActionResult ConfigurationScreenSaverModule(ConfigurationScreenSaverCommand command)
        {
            this.AddCommand(command, true, false);
            return PartialView(command);
        }

        #endregion

        #region CUSTOM METHOD

        /// <summary>
        /// CheckCommand. (void)
        /// </summary>
        [NonAction]
        public void CheckCommand(ICommand<IModelCommand> command, Guid webGuid, CommandResponsePoco commmandReponse)
        {
            // The arguments are passed through unchanged, so all checking rules live in
            // FileTransferUtils.
            FileTransferUtils.CheckFileTransferCommand(command, webGuid, commmandReponse);
        }

        /// <summary>
        /// GetView.
        /// </summary>
        [NonAction]
        public string GetView(ICommand command)
        {
            string strViewPath = string.Empty;
            // Guid.ToString() yields lowercase hex, and ToUpper turns it into the uppercase form
            // for the comparison, so the match works only if the constant is written in uppercase.
            if (command.CommandGuid.ToString().ToUpper() == ConfigurationWallpaperCommand.GUID)
            {
                strViewPath = "/UserExperience/ConfigurationWallpaperModule";
            }
            // Any command other than the wallpaper command gets string.Empty, meaning it has no
            // view path.
            return strViewPath;
        }
        #endregion
    }
}
