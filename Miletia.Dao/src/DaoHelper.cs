/*
 * Builds and owns the application's single NHibernate session factory, and hands callers sessions,
 * raw SQL access and a creation date read from the database. InitializeHelper builds the one
 * instance under a lock. The constructor loads the XML configuration from beside the assemblies,
 * sorts the passed objects into a monitoring engine and DAO extensions, and registers the fluent
 * maps: the built-in ones, then those supplied by extensions, then those in plugin assemblies. It
 * then hooks in a schema update and builds the factory, after which the extensions are started.
 * The factory, the configuration and one cached session are shared by every caller through the
 * instance, and DisposeDatabaseServer tears them down and clears the instance so a later
 * InitializeHelper call can build a new one. The static creation-date helpers depend on that
 * order, because they need an initialized helper and the dialect name the constructor records.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using FluentNHibernate.Cfg;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Connection;
using NHibernate.Criterion;
using NHibernate.Event;
using NHibernate.Tool.hbm2ddl;
using Miletia.Common.Logging;
using Miletia.Dao.Dialect;
using Miletia.Dao.EventListeners;
using Miletia.Dao.Mapping.Common;
using Miletia.Dao.Mapping.Config;
using Miletia.Dao.Mapping.Config.ReadOnly;
using Miletia.Dao.Mapping.Conformity;
using Miletia.Dao.Mapping.File;
using Miletia.Dao.Mapping.File.ReadOnly;
using Miletia.Dao.Mapping.Groups;
using Miletia.Dao.Mapping.Inventory;
using Miletia.Dao.Mapping.Inventory.Card;
using Miletia.Dao.Mapping.Inventory.Device;
using Miletia.Dao.Mapping.Inventory.Drive;
using Miletia.Dao.Mapping.Inventory.ReadOnly;
using Miletia.Dao.Mapping.Inventory.System;
using Miletia.Dao.Mapping.Inventory.CustomField;
using Miletia.Dao.Mapping.Monitoring;
using Miletia.Dao.Mapping.Monitoring.ReadOnly;
using Miletia.Dao.Mapping.PatchManagement;
using Miletia.Dao.Mapping.PatchManagement.ReadOnly;
using Miletia.Dao.Mapping.PatchManagement.WindowsUpdate;
using Miletia.Dao.Mapping.RemoteServices;
using Miletia.Dao.Mapping.RemoteServices.ReadOnly;
using Miletia.Dao.Mapping.Scheduling;
using Miletia.Dao.Mapping.Scheduling.ReadOnly;
using Miletia.Dao.Mapping.Tasks;
using Miletia.Dao.Mapping.Tasks.ReadOnly;
using Miletia.Dao.Mapping.WebApi;
using Miletia.Dao.Mapping.WebManager;
using Miletia.Dao.Mapping.WebService;
using Miletia.Dao.Mapping.Identity;
using Miletia.Dao.Mapping.Identity.ReadOnly;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Monitoring;
using Miletia.Manager.PluginsEngine;
using Configuration = NHibernate.Cfg.Configuration;

namespace Miletia.Dao
{
    /// <summary>
    /// Provides database access methods and management.
    /// </summary>
    public class DaoHelper : IDaoHelper
    {
        #region Attributes

        /// <summary>
        /// The Prefix of all the tables in the database.
        /// </summary>
        public const string PREFIX = "wp_";

        #region NHibernate

        /// <summary>
        /// NHibernate configuration file.
        /// </summary>
        private const string NHIBERNATE_CONFIG_FILE = "hibernate.cfg.xml";

        /// <summary>
        /// NHibernate configuration file.
        /// </summary>
        private static readonly string NHIBERNATE_CONFIG = Path.Combine(GetCurrentDirectory(), NHIBERNATE_CONFIG_FILE);

        /// <summary>
        /// Key for storing the session in a web request.
        /// </summary>
        private const string CURRENT_SESSION_KEY = "nhibernate.session";

        /// <summary>
        /// Region for the long life cache.
        /// </summary>
        public const string REGION_CACHE_LONG = "longCache";

        /// <summary>
        /// Region for the short life cache.
        /// </summary>
        public const string REGION_CACHE_SHORT = "shortCache";

        /// <summary>
        /// Type of the SQL engine (MySql for example).
        /// </summary>
        public static string NhibernateDialect;

        #endregion NHibernate

        /// <summary>
        /// The Logger.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Instance of the DaoHelper.
        /// </summary>
        private static volatile DaoHelper instance;

        /// <summary>
        /// A locker for our Singleton.
        /// </summary>
        private static readonly object locker = new object();

        /// <summary>
        /// NHibernate session factory.
        /// </summary>
        private ISessionFactory nhFactory;

        /// <summary>
        /// NHibernate configuration.
        /// </summary>
        private readonly Configuration nhConfig;

        /// <summary>
        /// NHibernate session.
        /// </summary>
        private ISession nhSession;

        /// <summary>
        /// The list of DAO extension.
        /// </summary>
        private readonly IList<IDaoExtension> _extensions;

        /// <summary>
        /// A fluent configuration for the NHibernate configuration.
        /// </summary>
        private FluentConfiguration fluentConfiguration;

        /// <summary>
        /// Gets the current session.
        /// </summary>
        public ISession NHSession
        {
            // Returns the helper-wide cached session and replaces it only when it is missing,
            // closed or disconnected. Because the field belongs to the singleton, every thread
            // that reads this property gets the same reference until one of them triggers a
            // refresh.
            get
            {
                if (nhSession == null || !nhSession.IsOpen || !nhSession.IsConnected)
                {
                    // Asks the factory for its contextual session instead of opening a new one, so
                    // what comes back depends on the current-session context the factory was
                    // configured with. A session closed by CloseSession fails the IsOpen test and
                    // is replaced here on the next read.
                    nhSession = nhFactory.GetCurrentSession();
                    Logger.GetLogger(this).Debug("Create a new NHibernate Session.");
                }
                return nhSession;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parameters">The extensions.</param>
        private DaoHelper(object parameters)
        {
            _logger = Logger.GetLogger(this);

            // The configuration comes from the XML file found by GetCurrentDirectory. The listener
            // assignment below goes through this variable, while every later setting goes through
            // nhConfig, the value Configure returns.
            Configuration configuration = new Configuration();
            nhConfig = configuration.Configure(NHIBERNATE_CONFIG);

            // Filled from the constructor arguments below and read by InitializeMappings and later
            // by StartExtensions, so it must be populated before InitializeMappings runs.
            _extensions = new List<IDaoExtension>();

            try
            {
                // Get extensions.
                IMonitoringEngine monitoringEngine = null;
                // InitializeHelper passes its params array as a plain object, so it is cast back
                // here, and anything that is not an object array leaves both the engine and the
                // extension list empty. Example: the arguments (engineA, extX, engineB, extY) keep
                // engineA as the monitoring engine, ignore engineB, and add extX and then extY in
                // that order.
                object[] objects = parameters as object[];
                if (objects != null)
                {
                    foreach (object param in objects)
                    {
                        IMonitoringEngine monitoring = param as IMonitoringEngine;
                        if (monitoring != null)
                        {
                            if (monitoringEngine == null)
                            {
                                monitoringEngine = monitoring;
                            }

                            // An object that is both a monitoring engine and a DAO extension stops
                            // here and is never added as an extension.
                            continue;
                        }

                        // Entries matching neither interface, nulls included, are ignored.
                        IDaoExtension daoExtension = param as IDaoExtension;
                        if (daoExtension != null)
                        {
                            _logger.Info("Add extension for DAO: " + daoExtension.GetType());
                            _extensions.Add(daoExtension);
                        }
                    }
                }

                // The pre-update listener array replaces whatever was in that slot, and the
                // listener gets the chosen engine, which is null when no engine was passed.
                configuration.EventListeners.PreUpdateEventListeners = new IPreUpdateEventListener[] { new PreUpdateListener(monitoringEngine) };

                // Kept in a static field so the static creation-date queries can choose their SQL
                // without an instance. It holds the raw dialect string from the configuration
                // file.
                NhibernateDialect = nhConfig.Properties["dialect"];

                _logger.Debug("Load NHibernate configuration file and maps files.");
                // Set before the fluent wrapper and the session factory are built, so the factory
                // picks it up. The steps below register the mappings before the schema-update
                // hook, and Fluent NHibernate applies both only when BuildSessionFactory runs, so
                // the schema update sees every map.
                nhConfig.SetProperty("cache.use_sliding_expiration", "true");

                // Register functions
                DialectExtensions.RegisterPublicApiFunctions(nhConfig);

                // Create a fluent configuration.
                fluentConfiguration = FluentNHibernate.Cfg.Fluently.Configure(nhConfig);

                // Map our data structure.
                InitializeMappings();


                // Define schema in it.
                fluentConfiguration =
                    fluentConfiguration.ExposeConfiguration(cfg => BuildSchema(cfg));

                // Build NH session factory.
                nhFactory = fluentConfiguration.BuildSessionFactory();
            }
            catch (Exception exception)
            {
                // A HibernateException is labelled a configuration error and anything else a
                // loading error. The exception itself is logged alongside and then rethrown
                // unchanged, so InitializeHelper never assigns the instance, and the finally block
                // still closes any web-request session.
                string prettyException = exception is HibernateException ? "Configuration error" : "Loading DAO error";
                _logger.Error("DAO initialization failed: " + prettyException, exception);
                throw;
            }
            finally
            {
                // Close DB session, and unlock a potential lock.
                CloseSession();
            }
        }

        /// <summary>
        /// Starts every non-null extension in list order. Extensions marked to run synchronously
        /// start on the caller's thread one after another, and an exception from one stops the loop
        /// and reaches InitializeHelper after the instance has already been assigned. The others
        /// start on tasks and only report their outcome to the log.
        /// </summary>
        private void StartExtensions()
        {
            foreach (IDaoExtension daoExtension in _extensions)
            {
                if (daoExtension != null)
                {
                    if (daoExtension.RunSynchronously)
                    {
                        _logger.Info("Start DAO extension '" + daoExtension.Name + "'");
                        daoExtension.Start();
                        _logger.Info("DAO extension '" + daoExtension.Name + "' started");
                    }
                    else
                    {
                        // The task is created unstarted so both continuations can be attached
                        // before it runs. The foreach variable is fresh on each iteration, so
                        // every task and continuation refers to its own extension.
                        Task currentTask = new Task(() =>
                        {
                            // Spaces are stripped from the thread name, so an extension named
                            // 'Patch Sync' runs on DaoExtension_Start_PatchSync.
                            Miletia.Common.Utils.Utils.SetThreadName("DaoExtension_Start_" + daoExtension.Name.Replace(" ", ""));
                            _logger.Info("Start DAO extension '" + daoExtension.Name + "'");
                            daoExtension.Start();
                        });
                        
                        // Runs only if Start threw. The task's AggregateException wraps the thrown
                        // exception, so its InnerException is logged when present and the bare
                        // message otherwise.
                        currentTask.ContinueWith((t) =>
                        {
                            Miletia.Common.Utils.Utils.SetThreadName("DaoExtension_Start_" + daoExtension.Name);

                            string message = "[FAILURE] Unable to start DAO extension '" + daoExtension.Name + "'";
                            if (t.Exception?.InnerException != null)
                            {
                                _logger.Error(message, t.Exception?.InnerException);
                            }
                            else
                            {
                                _logger.Error(message);
                            }
                        }, TaskContinuationOptions.OnlyOnFaulted);
                        
                        // Runs only when Start returned normally. A faulted task skips this
                        // continuation and a completed one skips the failure continuation, so each
                        // task writes one of the two outcome lines.
                        currentTask.ContinueWith((t) =>
                        {
                            Miletia.Common.Utils.Utils.SetThreadName("DaoExtension_Start_" + daoExtension.Name);
                            _logger.Info("[SUCCESS] DAO extension '" + daoExtension.Name + "' has been successfully started");
                        }, TaskContinuationOptions.OnlyOnRanToCompletion);
                        
                        // Nothing waits on this task, so StartExtensions, and with it
                        // InitializeHelper, can return while these extensions are still starting.
                        currentTask.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Load all Fluent NHibernate mappings.
        /// </summary>
        private void InitializeMappings()
        {
            // Registers the built-in maps first, TaskMap among them by its Type. The two
            // Conventions calls in the chain add a string-column-length convention and every
            // convention in the assembly that contains EnumConvention, then hand back the mappings
            // container, so the chain keeps adding maps after them.
            fluentConfiguration.Mappings(m =>
                    m.FluentMappings
                    .Add<ManagerConfigurationMap>()
                    .Add<LicenceMap>()
                    .Add<RoleMap>()
                    .Add<UserProfileMap>()
                    .Add<UserUISettingsMap>()
                    .Add<UserMap>()
                    //Groups
                    .Add<GroupMap>()
                    .Add<GroupManualMap>()
                    .Add<GroupActiveDirectoryMap>()
                    .Add<GroupDynamicMap>()
                    .Add<GroupAutoMap>()
                    .Add<FilterMap>()
                    .Add<ContainerFilterMap>()
                    .Add<GroupSettingsMap>()
                    //inventory system
                    .Add<ApplicationInstalledMap>()
                    .Add<QfeMap>()
                    .Add<ServiceMap>()
                    .Add<ApplicationRunningMap>()
                    .Add<ApplicationGlobalMap>()
                    //Read-Only
                    .Add<AgentLightWithAppDetailsMap>()
                    //Inventory
                    .Add<InventoryMap>()
                    .Add<HardwareMap>()
                    .Conventions.Add<StringColumnLengthConvention>()
                    .Add<BiosMap>()
                    //Inventory Cards
                    .Add<CardControllerMap>()
                    .Add<CardMemoryMap>()
                    .Add<CardSoundMap>()
                    .Add<CardVideoMap>()
                    .Add<ComputerMap>()
                    //Inventory devices
                    .Add<DeviceKeyboardMap>()
                    .Add<DeviceMonitorMap>()
                    .Add<DevicePointingMap>()
                    .Add<DevicePrinterMap>()
                    .Add<DevicePointOfServiceMap>()
                    //Inventory drives
                    .Add<DriveCdromMap>()
                    .Add<DriveDiskMap>()
                    .Add<DrivePartitionMap>()
                    .Add<MotherboardMap>()
                    // Inventory OS
                    .Add<OperatingSystemMap>()
                    .Add<PortConnectorMap>()
                    .Add<ProcessorMap>()
                    //Config
                    .Add<DisplayMap>()
                    .Add<ActiveDirectoryGroupPathMap>()
                    .Add<DeviceUserMap>()
                    .Add<DeviceAdministratorMap>()
                    .Add<ApplicationProfilMap>()
                    .Add<CitrixFrontStoreMap>()
                    .Add<AgentMap>()
                    .Add<NetworkMap>()
                    .Add<UserRestrictionMap>()
                    .Add<ScreenSaverMap>()
                    .Add<LastPulseMap>()
                    .Add<AgentPulseMap>()
                    //write filter
                    .Add<WriteFilterMap>()
                    .Add<WriteFilterEwfMap>()
                    .Add<WriteFilterFbwfMap>()
                    .Add<WriteFilterUwfMap>()
                    //Task
                    .Add<CategoryMap>()
                    .Add<CommandMap>()
                     //all tasks
                    .Add(typeof(TaskMap))
                     // Convention for enums
                    .Conventions.AddFromAssemblyOf<EnumConvention>()
                    .Add<TaskAssignedMap>()
                    .Add<CommandResponseMap>()
                    .Add<TemplateMap>()
                    .Add<ConfigurationTaskRecurrentMap>()
                    .Add<TaskRecurrentMap>()
                    //File transfer
                    .Add<FileBaseMap>()
                    .Add<FileAgentMap>()
                    .Add<FileManagerMap>()
                    .Add<FileEngineMap>()
                    .Add<MonitoringRuleMap>()
                    .Add<ConditionTriggerMap>()
                    .Add<MonitoringRuleAssignedMap>()
                    .Add<MonitoringRuleAlertMap>()
                    .Add<MonitoringRuleAlertResultMap>()
                    .Add<MonitoringRulePerfAlertMap>()
                    .Add<MonitoringRulePerfAlertResultMap>()
                    .Add<IncidentManagementMap>()
                    .Add<OnlineOfflineRuleMap>()
                    .Add<OnlineOfflinePeriodMap>()
                    .Add<IncidentOnOffMap>()
                    .Add<RequestMap>()
                    .Add<ProjectionMap>()
                    .Add<AbstractCriteriaMap>()
                    .Add<CriteriaMap>()
                    .Add<CriterionMap>()
                    .Add<OrderByMap>()
                    .Add<GroupByMap>()
                    .Add<SqlFunctionMap>()
                    .Add<FileTransferConfigurationMap>()
                    .Add<LocalizationMap>()
                    .Add<RecipeMap>()
                    .Add<TrigActSettingsMap>()
                    .Add<NotificationSystemMap>()
                    .Add<NotificationMap>()
                    .Add<UserNotificationMap>()
                    .Add<PluginMap>()
                    .Add<PluginAgentPluginMap>()
                    .Add<PluginAgentMap>()
                    .Add<PluginConfigMap>()
                    .Add<ReportingMap>()
                    .Add<DeviceSecurityMap>()
                    .Add<DeviceHealthMap>()
                    .Add<ConformityTemplateMap>()
                    .Add<ConformityPropertyMap>()
                    .Add<ConformityAgentDetailMap>()
                    .Add<ConformityTemplateResultMap>()
                    .Add<SchedulingConfigurationMap>()
                    .Add<SchedulingCronConfigurationMap>()
                    .Add<SchedulingIntervalConfigurationMap>()
                    .Add<ScheduledTaskMap>()
                    .Add<AgentIdentityMap>()
                    .Add<NetworkCardIdentityMap>()
                    .Add<ComputerIdentityMap>()
                    .Add<DiskDriveIdentityMap>()
                    .Add<AutoDownloadMap>()
                    .Add<RemoteServiceMap>()
                    .Add<RemoteDesktopMap>()
                    .Add<SecureShellMap>()
                    .Add<ProViewerMap>()
                    .Add<VncMap>()
                    .Add<TeamViewerMap>()
                    .Add<ApiKeyMap>()
                    .Add<DeviceApiKeyMap>()
                    .Add<UserApiKeyMap>()
                    .Add<FirewallMap>()
                    .Add<AgentGroupViewMap>()
                    .Add<TaskAssignedViewMap>()
                    .Add<TaskViewMap>()
                    .Add<TaskScheduledParametersViewMap>()
                    .Add<ScheduledConfigurationViewMap>()
                    .Add<TaskCommandViewMap>()
                    .Add<CommandResponseViewMap>()
                    .Add<AgentIdentifierLightMap>()
                    .Add<LastPulseConnectivityMap>()
                    .Add<ProViewerDetailsMap>()
                    .Add<VncDetailsMap>()
                    .Add<RemoteServiceUpdateStatusMap>()
                    .Add<AgentUpdateStatusMap>()
                    .Add<AgentEnrolledViewMap>()
                    .Add<AgentEnrolledNetworkViewMap>()
                    .Add<IncidentManagementViewMap>()
                    .Add<MonitoringAlertViewMap>()
                    .Add<TaskDetailsViewMap>()
                    .Add<FileAgentViewMap>()
                    .Add<FileResponseViewMap>()
                    .Add<AgentUpdateMap>()
                    .Add<WindowsUpdateCategoryMap>()
                    .Add<CommonVulnerabilityExposureMap>()
                    .Add<WindowsUpdateLocalizationMap>()
                    .Add<UpdateHistoryEntryMap>()
                    .Add<KnowledgeBaseArticleMap>()
                    .Add<UpdateMap>()
                    .Add<PatchManagementGroupSettingsMap>()
                    .Add<WindowsUpdateDetailsMap>()
                    .Add<PatchManagementQueueItemMap>()
                    .Add<HistoryDeltaMap>()
                    .Add<HistoryDeltaExtendedMap>()
                    .Add<WindowsUpdatesDeltaMap>()
                    .Add<PatchManagementAgentInfoMap>()
                    .Add<ApplicationDataReadOnlyMap>()
                    .Add<AgentEnrollmentViewMap>()
                    .Add<AgentTagsMap>()
                    .Add<CustomFieldMap>()
                    .Add<CustomFieldValueMap>()
                    .Add<CustomFieldAgentMap>()
                    .Add<CustomFieldGroupMap>()
                    .Add<CustomFieldTableMap>()
                    .Add<CustomFieldAgentTableMap>()
                    .Add<CustomFieldFileMap>()
                    .Add<CustomFieldViewMap>()
                    .Add<OnOffQuickReportMap>()
                    .Add<RemoteControlQuickReportMap>()
                    .Add<WindowsUpdatesHistoryQuickReportMap>()
                    .Add<WindowsUpdatesHistoryEntryViewMap>()
                    .Add<OsDashboardMap>()
                    .Add<OnOffDashboardMap>()
                    .Add<TasksDashboardMap>()
                    .Add<UpdatesDashboardMap>()
                    .Add<IncidentDashboardMap>()
                    .Add<DeviceHealthDashboardMap>()
                    .Add<DeviceSecurityDashboardMap>()
                );

            // DAO extension
            foreach (IDaoExtension daoExt in _extensions)
            {
                // Only extensions that also implement IDaoMappingsContainer contribute maps. Each
                // one adds its own Mappings action, which runs when the factory is built, so
                // GetMappingTypes is called then, and each returned type is added on its own.
                IDaoMappingsContainer mappingContainer = daoExt as IDaoMappingsContainer;
                if (mappingContainer != null)
                {
                    fluentConfiguration.Mappings(m =>
                    {
                        foreach (Type daoMappingType in mappingContainer.GetMappingTypes())
                        {
                            m.FluentMappings.Add(daoMappingType);
                        }
                    });
                }
            }

            // Scan mappings in plugin assemblies
            foreach (Assembly mappingsAssembly in PluginsManager.Instance.GetMappingsAssemblies())
            {
                // Each assembly the plugins manager returns gets a Mappings action that adds every
                // fluent map found in it. The debug line is written when that action runs during
                // the factory build, not during this loop.
                fluentConfiguration.Mappings(m =>
                {
                    Logger.GetLogger(this).Debug("Add assembly {0} in fluent configuration", mappingsAssembly);
                    m.FluentMappings.AddFromAssembly(mappingsAssembly);
                });
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Dispose the database server.
        /// </summary>
        public void DisposeDatabaseServer()
        {
            // Closes the cached session if there is one, then closes and disposes the factory.
            // Sessions handed out by OpenSession are not tracked here and remain the caller's to
            // close.
            ILogger logger = Logger.GetLogger(this);
            logger.Debug("Dispose Database");

            // NHibernate
            nhSession?.Close();
            nhFactory.Close();
            nhFactory.Dispose();

            // Clearing the singleton lets a later InitializeHelper call build a fresh helper, and
            // until then CurrentHelper returns null.
            instance = null;
        }

        #region Singleton

        /// <summary>
        /// Return the instance of helper. Can be null if Singleton isn't already initialized.
        /// </summary>
        public static DaoHelper CurrentHelper
        {
            // Null before the first successful InitializeHelper and after DisposeDatabaseServer.
            // GetCreationDate relies on it being set.
            get { return instance; }
        }

        /// <summary>
        /// Initialize the DaoHelper and set the singleton instance, if not already set.
        /// </summary>
        /// <param name="parameters"></param>
        public static void InitializeHelper(params object[] parameters)
        {
            // Double-checked locking. The unlocked test skips the lock once an instance exists,
            // the second test inside the lock stops two racing callers from both constructing one,
            // and the volatile field publishes the assigned reference to other threads. Parameters
            // passed after the first successful call are ignored.
            if (instance == null)
            {
                lock (locker)
                {
                    if (instance == null)
                    {
                        // The instance is assigned before its extensions start, so other threads
                        // can already see and use the helper while synchronous extensions are
                        // starting. If one of those extensions throws, the instance stays set and
                        // later calls do not retry.
                        instance = new DaoHelper(parameters);
                        instance.StartExtensions();
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Opens a new, independent session on each call. It is never stored in the cached session
        /// field, so the caller owns it and must close it, as GetCreationDate does.
        /// </summary>
        public ISession OpenSession()
        {
            return nhFactory.OpenSession();
        }

        /// <summary>
        /// Close the session.
        /// </summary>
        public void CloseSession()
        {
            // In a web request, the session stored in the request items under CURRENT_SESSION_KEY
            // becomes the cached session, or null when none is stored, and is removed from the
            // items before it is closed. Outside a web request the cached session itself is
            // closed. The field is not cleared afterwards, and NHSession then sees the closed
            // session and fetches a new one. The constructor calls this on success and on failure
            // alike.
            if (IsWebContext())
            {
                HttpContext ctx = HttpContext.Current;
                nhSession = ctx.Items[CURRENT_SESSION_KEY] as ISession;

                if (nhSession != null)
                {
                    ctx.Items.Remove(CURRENT_SESSION_KEY);
                }
            }

            if (nhSession != null)
            {
                nhSession.Close();
            }
        }

        /// <summary>
        /// Check if database must me recreated
        /// </summary>
        /// <returns>True if the database must be created</returns>
        private bool CreateSchema()
        {
            // Default value : do not override the database
            bool createSchema = false;

            // Read the value from appSettings
            string resettingValue = ConfigurationManager.AppSettings["Miletia.CreateSchema"];
            // A missing or empty setting keeps the default of false. TryParse accepts only true or
            // false in any letter case, so 'True' enables the flag while '1' or 'yes' leave it
            // false.
            if (!string.IsNullOrEmpty(resettingValue))
            {
                bool.TryParse(resettingValue, out createSchema);
            }

            // If the resetting value indicate it, remove the key from appSettings section and override the script
            if (createSchema)
            {
                // Remove the key from appSettings and save it
                System.Configuration.Configuration webConfig = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~");
                // Removing the key from the root web.config and saving makes the flag one-shot, so
                // the next startup finds no value and leaves the schema alone. Passing true forces
                // the save even if nothing else changed, and RefreshSection makes the next
                // AppSettings read in this process see the removal as well.
                webConfig.AppSettings.Settings.Remove("Miletia.CreateSchema");
                webConfig.Save(ConfigurationSaveMode.Modified, true);

                // Refresh the configuration section
                ConfigurationManager.RefreshSection("appSettings");
            }

            return createSchema;
        }

        /// <summary>
        /// True if the thread is running in the context of a web application.
        /// </summary>
        /// <returns>True if the thread is running in the context of a web application.</returns>
        private static bool IsWebContext()
        {
            return HttpContext.Current != null;
        }

        /// <summary>
        /// Returns the Nhibernate session factory.
        /// </summary>
        public ISessionFactory SessionFactory
        {
            // Returns the same factory as GetSessionFactory.
            get { return nhFactory; }
        }

        /// <summary>
        /// Executes a SQL query.
        /// </summary>
        /// <param name="sql">The query string.</param>
        /// <returns>The result of the query, if the query returns something, null otherwise.</returns>
        public IDataReader ExecuteSql(string sql)
        {
            // Read-only by default, so no transaction is opened and a data reader is returned.
            return ExecuteSql(sql, true);
        }

        /// <summary>
        /// Executes a SQL query.
        /// </summary>
        /// <param name="sql">The query string.</param>
        /// <param name="readOnly">Will open a transaction if False.</param>
        /// <returns>The result of the query, if the query returns something, null otherwise.</returns>
        public IDataReader ExecuteSql(string sql, bool readOnly)
        {
            IDbTransaction transaction = null;
            IDataReader dataReader = null;
            // Each call has a connection of its own: closing the returned reader closes it, and in
            // write mode it is closed when the call ends.
            IDbConnection connection = null;

            try
            {
                // create a connection
                IConnectionProvider connectionProvider = ConnectionProviderFactory.NewConnectionProvider(nhConfig.Properties);
                // Each call builds a connection provider from the current configuration properties
                // and takes a fresh connection from it, apart from any NHibernate session or its
                // transaction.
                connection = connectionProvider.GetConnection();
                if (!readOnly)
                {
                    // Only write mode opens a transaction and enlists the command in it. In read
                    // mode cmd.Transaction is set to null.
                    transaction = connection.BeginTransaction();
                }

                // create the command
                IDbCommand cmd = connection.CreateCommand();
                cmd.CommandText = sql;
                cmd.Transaction = transaction;
                cmd.CommandType = CommandType.Text;

                if (readOnly)
                {
                    // With CloseConnection, closing the returned reader also closes its
                    // connection, so the caller owns that lifetime. The reader is advanced once
                    // before it is returned: when the query yields rows, the first row is already
                    // current, and calling Read again before using it moves on to the second row.
                    dataReader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    dataReader.Read();
                }
                else
                {
                    // Write mode discards the affected-row count and the method returns null.
                    cmd.ExecuteNonQuery();
                }

                if (!readOnly)
                {
                    // Commit comes before the connection is closed. If Commit throws, the catch
                    // block rolls back and closes the connection.
                    transaction.Commit(); // no result
                    connection.Close();
                }
            }
            catch (Exception)
            {
                if (transaction != null)
                {
                    // Rollback happens only in write mode, because only write mode has a
                    // transaction. In both modes the connection is then closed and the original
                    // exception rethrown, so a failed call returns no reader.
                    transaction.Rollback();
                }
                connection?.Close();
                throw;
            }

            return dataReader;
        }

        #region Creation date methods

        /// <summary>
        /// Returns the database creation date.
        /// </summary>
        /// <param name="session">The session to use to make the query.</param>
        /// <returns>The database creation date</returns>
        private static DateTime? GetDatabaseCreationDate(ISession session)
        {
            DateTime? result = null;

            try
            {
                // An exact match on the MySQL 5 dialect name selects the MySQL query, which takes
                // the earliest table creation time in the current schema. Any other dialect string
                // falls to the SQL Server query on sys.databases.
                string sql = NhibernateDialect == "NHibernate.Dialect.MySQL5Dialect" ? "SELECT MIN(create_time) FROM information_schema.tables WHERE table_schema = DATABASE()" : "SELECT create_date FROM sys.databases WHERE name = DB_NAME()";
                DateTime creationDate = session.CreateSQLQuery(sql).UniqueResult<DateTime>();
                // A result not later than DateTime.MinValue counts as unknown, as does any
                // exception, and both yield null.
                if (creationDate > DateTime.MinValue)
                {
                    result = creationDate;
                }
            }
            catch (Exception ex)
            {
                // Logged only at debug level, because GetCreationDate falls back to the manager
                // date or to the current time.
                Logger.GetLogger().Debug("Unable to get the database creation date.", ex);
            }

            return result;
        }

        /// <summary>
        /// Returns the manager creation date.
        /// </summary>
        /// <param name="session">The session to use to make the query.</param>
        /// <param name="managerGuid">The manager GUID</param>
        /// <returns>The manager creation date</returns>
        private static DateTime? GetManagerCreationDate(ISession session, Guid managerGuid)
        {
            DateTime? result = null;

            try
            {
                // The Guid is written inline in its default hyphenated form inside quotes. The
                // query reads the CreateDate of the agent row whose identifier matches the
                // manager, with the table named as the prefix plus agent.
                string sql = $"SELECT CreateDate FROM wp_agent WHERE AgentIdentifier = '{managerGuid}'";
                DateTime creationDate = session.CreateSQLQuery(sql).UniqueResult<DateTime>();
                if (creationDate > DateTime.MinValue)
                {
                    result = creationDate;
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger().Debug("Unable to get the manager creation date.", ex);
            }

            return result;
        }

        /// <summary>
        /// Returns the creation date. This is the more ancient date between the database creation date and the manager creation date.
        /// </summary>
        /// <param name="managerGuid">The manager unique identifier.</param>
        /// <returns>The creation date</returns>
		public static DateTime GetCreationDate(Guid managerGuid)
		{
			// Requires a completed InitializeHelper, because CurrentHelper is null otherwise. Both
			// lookups catch their own exceptions, so the session is closed before the choice below
			// is made.
			ISession session = CurrentHelper.OpenSession();
			DateTime jssResult;

			DateTime? dataBaseCreationDate = GetDatabaseCreationDate(session);
			DateTime? managerCreationDate = GetManagerCreationDate(session, managerGuid);
			session.Close();

			// We have no date at all, we are using the UTC current date
			if (!dataBaseCreationDate.HasValue && !managerCreationDate.HasValue)
			{
				// With neither date known the result is the current UTC time, so it changes from
				// one call to the next.
				jssResult = DateTime.UtcNow;
			}
			// The database creation date is not known, we return the manager creation date
			else if (!dataBaseCreationDate.HasValue)
			{
				jssResult = managerCreationDate.Value;
			}
			// The manager creation date is not known, we return the database creation date
			else if (!managerCreationDate.HasValue)
			{
				jssResult = dataBaseCreationDate.Value;
			}
			// We return the more ancient date between the database creation date and the manager creation date
			else
			{
				// When both dates are known the earlier one wins, and on a tie the manager date is
				// returned. Example: a database created on day 10 and a manager row created on day
				// 3 give day 3.
				jssResult = managerCreationDate <= dataBaseCreationDate ? managerCreationDate.Value : dataBaseCreationDate.Value;
			}

			return jssResult;
		}
        #endregion

        /// <summary>
        /// Runs as the ExposeConfiguration hook while the factory is built, so it sees every
        /// registered mapping. Execute(true, true) both writes the update script to standard output
        /// and applies it to the database, adding the tables and columns the mappings need.
        /// </summary>
        private static void BuildSchema(Configuration configuration)
        {
            var su = new SchemaUpdate(configuration);
            su.Execute(true, true);

            try
            {
                if (su.Exceptions.Count == 1)
                {
                    throw su.Exceptions[0];
                }
                else if (su.Exceptions.Count > 1)
                {
                    throw new AggregateException(su.Exceptions);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the folder that holds hibernate.cfg.xml. When RelativeSearchPath contains a
        /// semicolon, the second entry is used, so 'bin;plugins' gives 'plugins'. A value without a
        /// semicolon is used as it is, and a null or empty value falls back to the AppDomain base
        /// directory.
        /// </summary>
        private static string GetCurrentDirectory()
        {
            var relativeSearchPath = AppDomain.CurrentDomain.RelativeSearchPath;
            var locationPath = (relativeSearchPath != null && relativeSearchPath.Contains(";")) ? relativeSearchPath.Split(';')[1] : relativeSearchPath;
            var rootLocation = string.IsNullOrEmpty(locationPath) ? AppDomain.CurrentDomain.BaseDirectory : locationPath;
            // A leading 'file:\', six characters long, is stripped so the result is a plain
            // file-system path.
            if (rootLocation.Substring(0, 6) == "file:\\")
            {
                rootLocation = rootLocation.Substring(6);
            }

            return rootLocation;
        }

        #region Implementation of IDaoHelper
        /// <summary>
        /// Gets the Session factory from the DaoHelper.
        /// </summary>
        /// <returns>The Session factory.</returns>
        public ISessionFactory GetSessionFactory()
        {
            // Returns the same factory as the SessionFactory property.
            return nhFactory;
        }
        #endregion

        #region Projections
        /// <summary>
        /// NHibernate utilities
        /// </summary>
        public static IProjection True = Projections.Constant(true, NHibernateUtil.Boolean);
        /// <summary>
        /// The counterpart of True above: a constant false typed as NHibernate's Boolean, for
        /// criteria queries that need a literal boolean column.
        /// </summary>
        public static IProjection False = Projections.Constant(false, NHibernateUtil.Boolean);
        #endregion

        #endregion
    }
}
