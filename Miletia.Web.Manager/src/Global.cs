using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Miletia.AndroidDevicesManagement;
using Miletia.Async;
using Miletia.BaseConfiguration;
using Miletia.BaseConfiguration.Models;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Web;
using Miletia.Dao;
using Miletia.Dao.Repository.WebManager;
using Miletia.Engine.Pulse;
using Miletia.FileTransfer.Configuration;
using Miletia.FileTransfer.Extensions.Constraint;
using Miletia.FileTransfer.Extensions;
using Miletia.LicenseEngine;
using Miletia.LogViewerEngine;
using Miletia.Manager.Conformity;
using Miletia.Manager.Dispatcher.Extensions;
using Miletia.Manager.Engine;
using Miletia.Manager.Engines.PatchApplications;
using Miletia.Manager.Engines.PatchManagement;
using Miletia.Manager.Monitoring;
using Miletia.ManagerMqtt;
using Miletia.MonitoringEngine;
using Miletia.NotificationEngine;
using Miletia.SchedulingEngine;
using Miletia.Web.Manager.Engine;
using Miletia.Web.Api.Handler;
using Miletia.Web.Manager.Extension;
using Miletia.Web.Manager.Pulse;
using Miletia.Web.Server.Administration;
using SignalR.Hosting;

namespace Miletia.Web.Manager
{
    /// <summary>
    /// The web manager's application. On start it opens the DAO with the engines hooked into it,
    /// starts the manager pulse with its extensions and the other engines, and sets up MVC.
    /// </summary>
    public class Global : GlobalCommon, IManager
    {
        private static ManagerPulseEngine pulseEngine;

        public static new Global Instance => (Global)GlobalCommon.Instance;

        /// <summary>
        /// The installation type stored in the manager configuration (EndUser when unset).
        /// </summary>
        public static InstallationType InstallationType
        {
            get
            {
                InstallationType installationType;
                DaoManagerConfiguration.GetConfig(Miletia.BaseConfiguration.ConfigurationManager.DBCONFIG_INSTALLATION_TYPE, out installationType);
                return installationType;
            }
        }

        public PulseEngine PulseEngine => pulseEngine;

        public IExtensionLoader Extensions => ExtensionsLoader.Instance;

        /// <summary>
        /// Uploaded files are saved under ~/Temp/ and served from there.
        /// </summary>
        public override string DownloadUrl => "Temp/";

        public override string GetServerUrl() => DaoManagerConfiguration.GetBaseUrl();

        public override void AddAgent(AgentInfo agentInfo) => AsyncRequestEngine.Instance.RefreshDevicesOverview();

        public override void SynchronizeAgent(Guid agentIdentifier) => Publisher.DoProcessSyncs(new List<Guid> { agentIdentifier });

        /// <summary>
        /// The command is already in the user's task; the open command lists are told when asked.
        /// </summary>
        public override void AddCommand(ICommand<IModelCommand> command, bool notify)
        {
            if (notify)
                AsyncRequestEngine.Instance.RefreshCommandsList();
        }

        protected void Application_Start()
        {
            GlobalCommon.HttpContext = Context;
            log4net.Config.XmlConfigurator.Configure();
            Logger.GetLogger(this).Info("############################ Start the web manager #############################");

            // The DAO and the engines hooked into it: synchronous ones first (database, licence).
            var server = ServerAdministration.GetServerAdministration();
            Func<string, string> mapPath = path => System.Web.Hosting.HostingEnvironment.MapPath("~/" + path.TrimStart('~', '/'));
            var applicationManager = new ApplicationManager();
            applicationManager.AddConfiguration(new Miletia.BaseConfiguration.ConfigurationManager(applicationManager));
            applicationManager.AddConfiguration(new ConfigurationAuthentication(applicationManager));
            applicationManager.AddConfiguration(new ConfigurationFileTransfer(applicationManager));
            var licenseManager = LicenseManager.CreateInstance();
            var engines = new List<object> { licenseManager, MqttEngine.CreateInstance(server, mapPath), Scheduler.CreateInstance(), ConformityEngine.Instance };
            try
            {
                engines.Add(AndroidEngine.CreateInstance(server, mapPath, licenseManager));
            }
            catch (Exception exception)
            {
                // Without the Google service account (bin/googleapis-oauth.json) the manager runs without Android: its callers check for a null engine.
                Logger.GetLogger(this).Warn("Android devices management is not available", exception);
            }
            engines.Add(DatabaseCleaner.CreateInstance());
            engines.Add(LocalizationManager.Instance);
            foreach (var engine in engines)
                RegisterEngine(engine);
            DaoHelper.InitializeHelper(new object[] { applicationManager }.Concat(engines).Concat(new object[] { OnlineOfflineMonitoringEngine.Instance }).ToArray());
            EnlistmentManager.InitializePulseFrequency();
            // The log viewer lists what the manager and the database logged before this start too (the log files).
            LogViewerManager.Get(LogType.Manager).Load();
            LogViewerManager.Get(LogType.Database).Load();

            // The manager pulse and its extensions (their routes come before MVC's).
            pulseEngine = new ManagerPulseEngine();
            pulseEngine.Attach(new TaskRecurrentObserver());
            ExtensionsLoader.Instance.AddExtension(new DispatcherExtension(this));
            ExtensionsLoader.Instance.AddExtension(new MonitoringExtension(this));
            ExtensionsLoader.Instance.AddExtension(new UploadExtension(this));
            ExtensionsLoader.Instance.AddExtension(new DownloadExtension(this));
            ExtensionsLoader.Instance.InitializeExtensions();
            pulseEngine.Start();

            NotificationManagerEngine.Initialize();
            PatchManagementEngine.Initialize();
            PatchApplicationsEngine.Initialize(Logger.GetLogger(this));
            int vncServerPort, vncViewerPort;
            bool vncServerEmbedded;
            int.TryParse(System.Configuration.ConfigurationManager.AppSettings["VncServerPort"], out vncServerPort);
            int.TryParse(System.Configuration.ConfigurationManager.AppSettings["VncViewerPort"], out vncViewerPort);
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["VncServerEmbedded"], out vncServerEmbedded);
            Miletia.VncSecureEngine.VncSecureEngine.Instance.StartEngineFullConfig(vncServerPort, vncViewerPort, vncServerEmbedded);
            PeriodicNotificationEngine.Start();

            // MVC: the agent handlers (.ashx), the REST API, the hubs, the named routes, a device's page (the links' /Device/{guid}) and the default one.
            var routes = RouteTable.Routes;
            routes.IgnoreRoute("{resource}.ashx/{*pathInfo}");
            routes.Add("Api", new Route("api/{*path}", null, new RouteValueDictionary { { "path", new IncomingOnlyRouteConstraint() } }, new ApiRouteHandler()));
            routes.MapHubs();
            routes.MapRoute("ChangeDefaultPassword", "Account/ChangeDefaultPassword", new { controller = "Account", action = "ChangeDefaultPassword" });
            routes.MapRoute("Configure2Fa", "Account/Configure2Fa", new { controller = "Account", action = "Configure2Fa" });
            routes.MapRoute("Registration", "Registration", new { controller = "Manager", action = "Registration" });
            routes.MapRoute("Device", "Device/{guid}", new { controller = "Single", action = "Index" });
            routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Manager", action = "Index", id = UrlParameter.Optional });
            ViewEngines.Engines.Clear();
            ViewEngines.Engines.Add(new ExtendRazorViewEngine());
            ViewEngines.Engines.Add(new ExtendWebFormViewEngine());
            ControllerBuilder.Current.SetControllerFactory(new ControllerFactory());
            ModelBinders.Binders.DefaultBinder = new EnumAndConverterModelBinder();
        }

        /// <summary>
        /// Hands every /api request to the REST API's handler.
        /// </summary>
        private sealed class ApiRouteHandler : IRouteHandler
        {
            public IHttpHandler GetHttpHandler(RequestContext requestContext) => new WebApiHandler();
        }
    }
}
