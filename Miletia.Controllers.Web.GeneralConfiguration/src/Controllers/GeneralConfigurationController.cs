/*
 * Serves the general-configuration modules of the web manager as ASP.NET MVC partial views and
 * JSON endpoints: power management, file archive, file deploy, package deploy, remote services and
 * secure VNC connections. The power, archive, file deploy and package deploy modules follow one
 * round trip: a GET builds an empty command for the form, a View post redisplays the posted
 * command, an Edit post passes it to EditCommand, and an anti-forgery-checked post queues it with
 * AddCommand. Path fields are shown with doubled backslashes and are collapsed to single ones
 * before EditCommand. The VNC actions share one engine instance and key connections by a repeater
 * id taken from the agent identifier, together with the signed-in login. GetView maps a command's
 * GUID back to the module route that renders it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Configuration;
using System.Web.Mvc;
using System.Web.UI;
using NHibernate;
using Miletia.AccountEngine;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Models.GeneralConfiguration.Miscellaneous;
using Miletia.Common.Notification;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Controllers.Web.GeneralConfiguration.Models;
using Miletia.Dao;
using Miletia.Dao.Adapter;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.WebManager;
using Miletia.FileTransfer.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.RemoteServices;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.VncSecureEngine;

namespace Miletia.Controllers.Web.GeneralConfiguration.Controllers
{
    /// <summary>
    /// Implements IControllerCommand, so command responses can be checked through CheckCommand and
    /// mapped to a module view through GetView. Transaction, daoFactory, AddCommand, EditCommand,
    /// IsSingleView and GetCurrentAgentIdentifier are not declared in this class and come from the
    /// WebController base.
    /// </summary>
    [Guid("A50CBD4A-C3A4-4A05-88C5-109B89A6873E")]
    public class GeneralConfigurationController : WebController, IControllerCommand
    {
        /// <summary>
        /// Set from VncSecureEngine.Instance in the constructor. Every VNC action below reads and
        /// changes connection state only through this field.
        /// </summary>
        private readonly VncSecureEngine.VncSecureEngine _vncSecureEngine;

        public GeneralConfigurationController()
        {
            _vncSecureEngine = VncSecureEngine.VncSecureEngine.Instance;
        }

        #region Home actions

        /// <summary>
        /// Both home actions return their default partial view with no model, for users holding
        /// either the multi-view or the single-view right.
        /// </summary>
        [Authorize(Roles = "multiView_right,singleView_right")]
        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult HomeAdministration()
        {
            return PartialView();
        }

        [Authorize(Roles = "multiView_right,singleView_right")]
        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult HomeInteract()
        {
            return PartialView();
        }
        #endregion

        #region PowerManagementModule
        
        /// <summary>
        /// Builds an empty PowerManagementModel and preselects ShutDown only when powerAction is
        /// given; for example, a request with powerAction=WakeOnLan opens the form with that choice
        /// already selected.
        /// </summary>
        [Authorize(Roles = "multiView_right,singleView_right")]
        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult PowerManagementModule(ShutDown? powerAction = null)
        {
            // Get can return null for the current agent identifier, and the view then receives no
            // AgentType entry. IsSingleView is stored either way.
            var agent = daoFactory.CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());
            if (agent != null)
                ViewData["AgentType"] = agent.OperatingSystemType.GetDescription();

            ViewData["IsSingleView"] = IsSingleView();

            var model = new PowerManagementModel();
            if (powerAction.HasValue)
                model.ShutDown = powerAction.Value;

            
            return PartialView(new PowerManagementCommand { Model = model});
        }

        /// <summary>
        /// Redisplays the posted command in the PowerManagementModule view without queuing or
        /// editing it, refreshing the same ViewData keys as the GET action.
        /// </summary>
        [Authorize(Roles = "multiView_right,singleView_right")]
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult PowerManagementModuleView(PowerManagementCommand command)
        {
            var agent = daoFactory.CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());
            if (agent != null)
                ViewData["AgentType"] = agent.OperatingSystemType.GetDescription();

            ViewData["IsSingleView"] = IsSingleView();
            
            return PartialView("PowerManagementModule", command);
        }

        /// <summary>
        /// Fills the same ViewData as the GET action, then passes the posted command to EditCommand
        /// and redisplays it in the PowerManagementModule view.
        /// </summary>
        [Authorize(Roles = "multiView_right,singleView_right")]
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult PowerManagementModuleEdit(PowerManagementCommand command)
        {
            var agent = daoFactory.CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());
            if (agent != null)
            {
                ViewData["AgentType"] = agent.OperatingSystemType.GetDescription();
            }

            ViewData["IsSingleView"] = IsSingleView();

            EditCommand(command);

            return PartialView("PowerManagementModule", command);
        }

        [Authorize(Roles = "multiView_right,singleView_right")]
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        public ActionResult PowerManagementModule(PowerManagementCommand command)
        {
            var agent = daoFactory.CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());
            if (agent != null)
                ViewData["AgentType"] = agent.OperatingSystemType.GetDescription();
            ViewData["IsSingleView"] = IsSingleView();
            ICommand<IModelCommand> addCommand = command;
            // A WakeOnLan choice queues a new WakeOnLanCommand with an empty model instead of the
            // posted command. The view still receives the posted command, so the form keeps
            // showing the user's choice.
            if (command.Model.ShutDown == ShutDown.WakeOnLan)
                addCommand = new WakeOnLanCommand { Model = new WakeOnLanModel() };

            AddCommand(addCommand);

            return PartialView(command);
        }
        /// <summary>
        /// Wakes each listed MAC address through WakeOnLanManager.WakeUp and returns nothing to the
        /// caller.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right,singleView_right")]
        public void Wol(string macs)
        {
            // Lower-cases the input and splits it on the two-character text backslash followed by
            // n, not on a real newline, dropping empty pieces. For example, "AA-BB\n11-22",
            // written with a literal backslash, yields "aa-bb" and "11-22". A null macs throws
            // before any wake-up is sent.
            var macsToWake = macs.ToLower().Split(new[] { "\\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var macToWake in macsToWake)
            {
                WakeOnLanManager.WakeUp(macToWake);
            }
        }
        #endregion      
        
        #region FileArchiveModule
        
        [Authorize(Roles = "multiView_right,singleView_right")]
        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult FileArchiveModule()
        {
            // The form gets AgentType only in single view. The agent is read through a new
            // DaoFactory rather than through the inherited daoFactory.
            if (IsSingleView())
            {
                DaoFactory factory = new DaoFactory();
                var agent = factory.CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());
                ViewData["AgentType"] = agent.OperatingSystemType.GetDescription();
            }

            return PartialView(new FileArchiveCommand());
        }

        [Authorize(Roles = "multiView_right,singleView_right")]
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult FileArchiveModuleView(FileArchiveCommand command)
        {
            // Normalises TargetPath for display in two steps: doubled backslashes are first
            // collapsed, and then every backslash is doubled. The result is therefore the same
            // whether the post held single or doubled separators; for example, C:\\a\b becomes
            // C:\a\b and then C:\\a\\b.
            if (command.Model.TargetPath != null)
            {
                command.Model.TargetPath = command.Model.TargetPath.Replace("\\\\", "\\");
                command.Model.TargetPath = command.Model.TargetPath.Replace("\\", "\\\\");
            }
            return PartialView("FileArchiveModule", command);
        }

        [Authorize(Roles = "multiView_right,singleView_right")]
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult FileArchiveModuleEdit(FileArchiveCommand command)
        {
            // TargetPath reaches EditCommand with single backslashes and is doubled again
            // afterwards, so the redisplayed form matches what the View action shows.
            command.Model.TargetPath = command.Model.TargetPath.Replace("\\\\", "\\");
            EditCommand(command);
            command.Model.TargetPath = command.Model.TargetPath.Replace("\\", "\\\\");
            return PartialView("FileArchiveModule", command);
        }

        [Authorize(Roles = "multiView_right,singleView_right")]
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult FileArchiveModule(FileArchiveCommand command)
        {
            // When the current agent already has a file record for this command's WebGuid, its Id
            // is copied into the model before queuing, so the command points at that record.
            // Otherwise Model.Id keeps the value from model binding.
            var factory = new DaoFactory();
            AgentPoco agent = factory.CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());
            if (agent != null)
            {
                FileAgentPoco file = factory.CreateDaoFileAgent(Transaction).Get(agent, command.WebGuid);
                if (file != null)
                {
                    command.Model.Id = file.Id;
                }
            }
                     

            ICommand<IModelCommand> addCommand = command;
            
            AddCommand(addCommand);

            return PartialView(command);
        }
        #endregion
        
        #region FileDeployModule
        
        [Authorize(Roles = "multiView_right,singleView_right")]
        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult FileDeployModule()
        {
            // Follows the archive GET: AgentType is set only in single view, through a new
            // DaoFactory.
            if (IsSingleView())
            {
                DaoFactory factory = new DaoFactory();
                var agent = factory.CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());
                ViewData["AgentType"] = agent.OperatingSystemType.GetDescription();
            }

            return PartialView(new FileDeployCommand());
        }

        [Authorize(Roles = "multiView_right,singleView_right")]
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult FileDeployModuleView(FileDeployCommand command)
        {
            // Only doubles the backslashes, with no collapse first; for example, C:\dir becomes
            // C:\\dir. The Edit action collapses doubled separators back before EditCommand.
            if (command.Model.TargetPath != null)
            {
                command.Model.TargetPath = command.Model.TargetPath.Replace("\\", "\\\\");
            }

            if (command.Model.Path != null)
            {
                command.Model.Path = command.Model.Path.Replace("\\", "\\\\");
            }

            // EditMode is set to true by the View and Edit actions only. The GET and submit
            // actions leave it unset.
            ViewData["EditMode"] = true;
            return PartialView("FileDeployModule", command);
        }

        [Authorize(Roles = "multiView_right,singleView_right")]
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult FileDeployModuleEdit(FileDeployCommand command)
        {
            // Collapses doubled backslashes in both Path and TargetPath before EditCommand. Unlike
            // the archive and package Edit actions, the paths are not doubled again afterwards, so
            // the view receives single separators.
            if (command.Model.TargetPath != null)
            {
                command.Model.TargetPath = command.Model.TargetPath.Replace("\\\\", "\\");
            }

            if (command.Model.Path != null)
            {
                command.Model.Path = command.Model.Path.Replace("\\\\", "\\");
            }
            EditCommand(command);
            
            ViewData["EditMode"] = true;
            return PartialView("FileDeployModule", command);
        }

        [Authorize(Roles = "multiView_right,singleView_right")]
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        public ActionResult FileDeployModule(FileDeployCommand command)
        {
            // A null model skips the size lookup and queuing, and the view is returned with the
            // posted command as it came.
            if (command.Model != null)
            {
                // PersistantCmd on the model is copied into the command's IsPersistant flag only
                // when it is true. A false value leaves the flag as bound.
                if (command.Model.PersistantCmd)
                {
                    command.IsPersistant = true;
                }

                // Size is taken from the stored file base record named by RessourceId and replaces
                // any posted value. If no record is found, the posted Size is kept.
                DaoFactory factory = new DaoFactory();
                FileBasePoco file = factory.CreateDaoFileBase(Transaction).Get(command.Model.RessourceId);
                if (file != null)
                    command.Model.Size = file.Size;


                AddCommand(command);
            }
            
            return PartialView(command);
        }
        #endregion

        #region Package Deployment
        
        [Authorize(Roles = "multiView_right,singleView_right")]
        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult PackageDeployModule()
        {
            // Passes the version of the assembly that contains this controller to the view as
            // ManagerVersion.
            ViewData["ManagerVersion"] = GetType().Assembly.GetName().Version;
            
            return PartialView("PackageDeployModule", new PackageDeployCommand());
        }

        [Authorize(Roles = "multiView_right,singleView_right")]
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult PackageDeployModuleView(PackageDeployCommand command)
        {
            // Doubles the backslashes in TargetPath for display, as the file deploy View action
            // does, and leaves a null path alone.
            if (command.Model.TargetPath != null)
            {
                command.Model.TargetPath = command.Model.TargetPath.Replace("\\", "\\\\");
            }

            ViewData["EditMode"] = true;
            return PartialView("PackageDeployModule", command);
        }

        [Authorize(Roles = "multiView_right,singleView_right")]
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult PackageDeployModuleEdit(PackageDeployCommand command)
        {
            // Collapses doubled separators for EditCommand and doubles them again for the view.
            // Each step skips a null TargetPath, so a null path also reaches EditCommand
            // unchanged.
            if (command.Model.TargetPath != null)
            {
                command.Model.TargetPath = command.Model.TargetPath.Replace("\\\\", "\\");
            }
            EditCommand(command);
            if (command.Model.TargetPath != null)
            {
                command.Model.TargetPath = command.Model.TargetPath.Replace("\\", "\\\\");
            }
            ViewData["EditMode"] = true;
            return PartialView("PackageDeployModule", command);
        }

        [Authorize(Roles = "multiView_right,singleView_right")]
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        public ActionResult PackageDeployModule(PackageDeployCommand command)
        {
            // Same flow as the file deploy submit: the size comes from the RessourceId record
            // before queuing. There is no persistence flag, and a null model queues nothing.
            if (command.Model != null)
            {
                DaoFactory factory = new DaoFactory();
                FileBasePoco file = factory.CreateDaoFileBase(Transaction).Get(command.Model.RessourceId);
                if (file != null)
                    command.Model.Size = file.Size;


                AddCommand(command);
            }

            return PartialView(command);
        }
        #endregion

        #region VncProxy

        /// <summary>
        /// Starts or stops a secure VNC connection for the current agent. Start creates a
        /// connection only when the engine reports one is needed and otherwise refreshes the
        /// existing one; UpdateVnc then runs on both Start paths.
        /// </summary>
        [Authorize(Roles = "securevnc_right_gdpronly,securevnc_right_notifyuser,securevnc_right_withoutnotif")]
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        public void VncProxyModule(VncProxyCommand command)
        {
            // The context stays open until the end of the action, so the engine calls that receive
            // it run while it is still live.
            using (var context = DaoContext.Create(daoFactory, Transaction))
            {
                Guid agentIdentifier = base.GetCurrentAgentIdentifier();
                var agent = context.Create<DaoAgent>().Get(agentIdentifier);
                // An unknown current agent ends the request with ObjectNotFoundException before
                // any engine call is made.
                if (agent == null)
                    throw new ObjectNotFoundException(agentIdentifier, typeof(AgentPoco));

                // The engine maps the agent identifier to the repeater id, which keys every later
                // engine call and is copied into the command.
                string repeaterId = _vncSecureEngine.GetRepeaterId(agent.AgentIdentifier);

                switch (command.Model.Action)
                {
                    case VncProxyAction.Start:
                        if (_vncSecureEngine.NeedNewConnection(repeaterId))
                        {
                            // A non-empty VncHost app setting takes precedence. A missing or empty
                            // value falls back to the DNS name from the manager configuration and
                            // logs a warning.
                            string host = WebConfigurationManager.AppSettings["VncHost"];

                            // If host is set in web.config, then no need to use manager DNS
                            if (string.IsNullOrEmpty(host))
                            {
                                _logger.Warn("VNC host is not set in the web.config, use manager DNS instead");
                                host = DaoManagerConfiguration.GetDns();
                            }

                            // The connection is registered under the signed-in login before the
                            // command model is filled and queued.
                            _vncSecureEngine.CreateConnection(LoggedUser.Login, repeaterId, host, agent);

                            command.Model.RepeaterId = repeaterId;
                            command.Model.ManagerName = Environment.MachineName;
                            int vncHostPort;
                            // TryParse leaves vncHostPort at 0 when VncServerPort is missing or is
                            // not a number, and that 0 is then sent as the port.
                            int.TryParse(WebConfigurationManager.AppSettings["VncServerPort"], out vncHostPort);
                            command.Model.Host = host;
                            command.Model.Port = vncHostPort;
                            command.Model.Action = VncProxyAction.Start;
                            command.Model.ManagerIp = "127.0.0.1";
                            // Vanished and Popup each build a NotificationMessage with the posted
                            // title, message and timeout and the matching NotificationType. None,
                            // or any other value, leaves Notification as it was bound.
                            switch (command.Model.NotificationType)
                            {
                                case VncNotificationType.Vanished:
                                    command.Notification = new NotificationMessage(command.Model.NotificationTitle,
                                        command.Model.NotificationMessage, NotificationType.Vanished,
                                        command.Model.NotificationTimeout);
                                    break;
                                case VncNotificationType.Popup:
                                    command.Notification = new NotificationMessage(command.Model.NotificationTitle,
                                       command.Model.NotificationMessage, NotificationType.Popup,
                                       command.Model.NotificationTimeout);
                                    break;
                                case VncNotificationType.None:
                                    // nothing to do
                                    break;
                            }

                            // The command is queued only on this new-connection path. A refreshed
                            // connection queues nothing.
                            AddCommand(command);
                        }
                        else
                        {
                            // Update the last request of the connection
                            _vncSecureEngine.UpdateConnection(LoggedUser.Login, repeaterId);
                        }

                        // Always update VNC
                        _vncSecureEngine.UpdateVnc(context, repeaterId, agent);
                        break;

                    // Stop does not consult NeedNewConnection; it only stamps the repeater id and
                    // queues the command. Any Action other than Start or Stop does nothing.
                    case VncProxyAction.Stop:
                        command.Model.RepeaterId = repeaterId;
                        AddCommand(command);
                        break;
                }
            }
        }

        /// <summary>
        /// A ProViewerPoco service takes precedence: when present, its FeatureInstalled is returned
        /// even if a VncPoco also exists. With neither service, the result is false.
        /// </summary>
        private bool IsFeatureInstalled(AgentPoco agent)
        {
            ProViewerPoco remoteProViewer = agent.RemoteServices.FirstOrDefault(x => x is ProViewerPoco) as ProViewerPoco;
            if (remoteProViewer != null)
            {
                return remoteProViewer.FeatureInstalled;
            }

            VncPoco remoteVnc = agent.RemoteServices.FirstOrDefault(x => x is VncPoco) as VncPoco;
            if (remoteVnc != null)
            {
                return remoteVnc.FeatureInstalled;
            }

            return false;
        }

        [Authorize(Roles = "securevnc_right_gdpronly,securevnc_right_notifyuser,securevnc_right_withoutnotif")]
        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult GetVncProxy(Guid agentIdentifier)
        {
            using (var context = DaoContext.Create(daoFactory, Transaction))
            {
                var agent = context.Create<DaoAgent>().Get(agentIdentifier);
                if (agent == null)
                    throw new ObjectNotFoundException(agentIdentifier, typeof(AgentPoco));

                // Agents outside the signed-in user's scope are rejected with a plain Exception
                // before any connection data is read.
                if (!ManagerUtils.IsInUserScope(agent, context, LoggedUser.Login))
                {
                    throw new Exception($"Device is out of the current user scope");
                }

                var lastPulse = context.Create<DaoLastPulse>().GetByAgentIdentifier(agent.AgentIdentifier);

                // Get the vnc
                string repeaterId = _vncSecureEngine.GetRepeaterId(agent.AgentIdentifier);
                VncConnectionData data;
                // The connection is looked up for this login only. When none exists, a partial
                // record built from the agent and its last pulse is returned, without connection
                // details.
                var connection = _vncSecureEngine.GetConnection(repeaterId, LoggedUser.Login);
                if (connection != null)
                {
                    data = connection.GetData(LoggedUser.Login, agent.AgentIdentifier, lastPulse.IsOnline);
                }
                else
                {
                    // Return a little data even if the connection is not initialized
                    data = new VncConnectionData
                    {
                        AgentIp = agent.IpAddress,
                        HostName = agent.MachineName,
                        RepeaterId =
                        repeaterId,
                        AgentIdentifier =
                        agent
                         .AgentIdentifier,
                        IsOnline =
                        lastPulse
                         .IsOnline
                    };
                }

                // Installed is filled on both paths, so the client always receives the feature
                // state.
                data.Installed = IsFeatureInstalled(agent);

                return Json(data, JsonRequestBehavior.AllowGet);
            }
        }

        [Authorize(Roles = "securevnc_right_gdpronly,securevnc_right_notifyuser,securevnc_right_withoutnotif")]
        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult GetVncProxies()
        {
            // Lists only the connections of the signed-in login that are Available, each with its
            // online state read fresh from the agent's last pulse. With no such connection, an
            // empty JSON array is returned.
            using (var context = DaoContext.Create(daoFactory, Transaction))
            {
                var daoAgent = context.Create<DaoAgent>();
                var daoLp = context.Create<DaoLastPulse>();
                IList<VncConnectionData> vncConnections = new List<VncConnectionData>();

                foreach (var connection in _vncSecureEngine.GetConnections(LoggedUser.Login).Where(x => x.Available))
                {
                    // Each connection costs two lookups, one for the agent by AgentId and one for
                    // its last pulse.
                    var agent = daoAgent.Get(connection.AgentId);
                    var lastPulse = daoLp.GetByAgentIdentifier(agent.AgentIdentifier);

                    var vnc = connection.GetData(LoggedUser.Login, agent.AgentIdentifier, lastPulse.IsOnline);

                    vnc.Installed = IsFeatureInstalled(agent);

                    vncConnections.Add(vnc);
                }

                return Json(vncConnections, JsonRequestBehavior.AllowGet);
            }
        }

        [Authorize(Roles = "securevnc_right_gdpronly,securevnc_right_notifyuser,securevnc_right_withoutnotif")]
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        public void StopVncConnection(string repeaterId)
        {
            // A repeater id that this login does not hold is ignored silently, and the action
            // returns nothing in either case.
            using (var context = DaoContext.Create(daoFactory, Transaction))
            {
                // Only a connection of the signed-in user, as GetVncProxy and GetVncProxies list them.
                if (_vncSecureEngine.GetConnection(repeaterId, LoggedUser.Login) != null)
                {
                    _vncSecureEngine.StopConnection(context, repeaterId);
                }
            }
        }

        /// <summary>
        /// Lock currently used VNC Connection
        /// </summary>
        /// <param name="repeaterId"></param>
        [Authorize(Roles = "securevnc_right_gdpronly,securevnc_right_notifyuser,securevnc_right_withoutnotif")]
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        public void LockVncConnection(string repeaterId)
        {
            using (var context = DaoContext.Create(daoFactory, Transaction))
            {
                var agentIdentifier = base.GetCurrentAgentIdentifier();
                // isMultiView is true whenever a current agent identifier is set, which means any
                // Guid other than Guid.Empty.
                var isMultiView = agentIdentifier != Guid.Empty;
                // As in StopVncConnection, only a connection held by this login is passed on to
                // the engine to lock.
                if (_vncSecureEngine.GetConnection(repeaterId, LoggedUser.Login) != null)
                {
                    _vncSecureEngine.LockVncConnection(context, repeaterId, LoggedUser, isMultiView);
                }
            }
        }

        [Authorize(Roles = "securevnc_right_gdpronly,securevnc_right_notifyuser,securevnc_right_withoutnotif")]
        [AcceptVerbs(HttpVerbs.Get)]
        public string GetConnectedUser()
        {
            // Returns the first name followed by the upper-cased last name; for example, "x" and
            // "y" give "x Y". A null last name yields "x " with a trailing space.
            return $"{LoggedUser.Firstname} {LoggedUser.Lastname?.ToUpper() ?? string.Empty}";
        }

        [Authorize(Roles = "securevnc_right_gdpronly,securevnc_right_notifyuser,securevnc_right_withoutnotif")]
        [AcceptVerbs(HttpVerbs.Get)]
        public bool GetVncAlreadyExists(Guid agentIdentifier)
        {
            using (var context = DaoContext.Create(daoFactory, Transaction))
            {
                // The repeater id is computed before the scope check, but it is used only after
                // the check passes.
                var repeaterId = _vncSecureEngine.GetRepeaterId(agentIdentifier);

                var daoAgent = context.Create<DaoAgent>();
                var agent = daoAgent.Get(agentIdentifier);

                if (!ManagerUtils.IsInUserScope(agent, context, LoggedUser.Login))
                {
                    throw new Exception($"Device is out of the current user scope");
                }


                // Returns false without touching any VNC state when a new connection is needed.
                // Otherwise the action refreshes this login's connection, runs UpdateVnc and
                // returns true.
                if (_vncSecureEngine.NeedNewConnection(repeaterId))
                {
                    return false;
                }
                else
                {
                    // Update the last request of the connection
                    _vncSecureEngine.UpdateConnection(LoggedUser.Login, repeaterId);
                }

                // Always update VNC
                _vncSecureEngine.UpdateVnc(context, repeaterId, agent);
            }

            return true;
        }

        #endregion


        #region Remote Services

        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult LaunchRemoteServicesModule()
        {
            var agentIdentifier = base.GetCurrentAgentIdentifier();
            using (var context = DaoContext.Create(daoFactory, Transaction))
            {
                var agent = context.Create<DaoAgent>().Get(agentIdentifier);
                var lastPulse = context.Create<DaoLastPulse>().GetByAgentIdentifier(agent.AgentIdentifier);

                // The manager adapter extracts the RemoteServicesModel, and each null link in it
                // turns the matching service into unavailable through the ?? false fallback.
                var remoteServicesModel = AdapterFactory.GetManagerAdapter(agent, Transaction).Extract<RemoteServicesModel>(agent);

                int vncServerPort;
                // PortsSet requires VncServerPort to parse to a positive number. A missing or
                // invalid setting gives 0, which sets PortsSet to false and logs a warning below.
                int.TryParse(WebConfigurationManager.AppSettings["VncServerPort"], out vncServerPort);

                // UserCanUseProviewer checks the same comma-separated VNC roles that guard the VNC
                // actions, while the other remote services use remoteservices_right.
                var model = new RemoteServices
                {
                    AgentIdentifier = agent.AgentIdentifier,
                    IsOnline = lastPulse.IsOnline,
                    RemoteDesktopAvailable = remoteServicesModel?.RemoteDesktop?.FeatureAvailable ?? false,
                    SecureShellAvailable = remoteServicesModel?.SecureShell?.FeatureAvailable ?? false,
                    TeamViewerAvailable = remoteServicesModel?.TeamViewer?.FeatureAvailable ?? false,
                    VNCAvailable = remoteServicesModel?.VNC?.FeatureAvailable ?? false,
                    ProViewerAvailable = remoteServicesModel?.ProViewer?.FeatureAvailable ?? false,
                    PortsSet = vncServerPort > 0,
                    UserCanUseProviewer =
                        AccountManager.IsInRole(User,
                            "securevnc_right_gdpronly,securevnc_right_notifyuser,securevnc_right_withoutnotif"),
                    UserCanUseOtherRemoteServices = AccountManager.IsInRole(this.User, "remoteservices_right")
                };

                if (!model.PortsSet)
                    Logger.GetLogger(this).Warn("The ports for proViewer connections are not set!");

                return PartialView(model);
            }
        }
        
        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult RefreshRemoteServicesModule()
        {
            // Returns an empty command form without reading any agent data.
            var command = new RemoteServicesCommand { Model = new RemoteServicesModel() };

            return PartialView(command);
        }
        
        [AcceptVerbs(HttpVerbs.Post)]
        public void RemoteServicesModule(RemoteServicesCommand command)
        {
            // A null command is rejected with ArgumentNullException before anything is queued.
            // This action never returns a view.
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            AddCommand(command);
        }
        #endregion

        #region IControllerCommand

        /// <summary>
        /// Checks the file transfer.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="webGuid">The web unique identifier.</param>
        /// <param name="commandResponse">The command response.</param>
        [NonAction]
        public void CheckCommand(ICommand<IModelCommand> command, Guid webGuid, CommandResponsePoco commandResponse)
        {
            // All checking is delegated to FileTransferUtils.CheckFileTransferCommand, whatever
            // the type of the command.
            FileTransferUtils.CheckFileTransferCommand(command, webGuid, commandResponse);
        }

        /// <summary>
        /// Gets the view.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns></returns>
        [NonAction]
        public string GetView(ICommand command)
        {
            var moduleToLoad = string.Empty;

            // The GUID is upper-cased before it is compared with each command's GUID constant, so
            // those constants must be in upper-case string form to match. Any other GUID returns
            // the empty string.
            switch (command.CommandGuid.ToString().ToUpper())
            {
                case PowerManagementCommand.GUID:
                    moduleToLoad = @"/GeneralConfiguration/PowerManagementModule";
                    break;
                case FileDeployCommand.GUID:
                    moduleToLoad = @"/GeneralConfiguration/FileDeployModule";
                    break;
                case FileArchiveCommand.GUID:
                    moduleToLoad = @"/GeneralConfiguration/FileArchiveModule";
                    break;
                case PackageDeployCommand.GUID:
                    moduleToLoad = @"/GeneralConfiguration/PackageDeployModule";
                    break;
            }

            return moduleToLoad;
        }
        #endregion
    }
}
