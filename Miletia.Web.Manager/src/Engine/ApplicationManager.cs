/*
 * Runs the web manager's database start-up as a synchronous DAO extension, and also gives
 * key/value access to configuration. Start opens one DaoContext and takes these steps in order:
 * check the registered configurations, prepare reporting layouts, filters and SQL functions,
 * update the database, check user accounts, and ensure a welcome notification exists. After the
 * context is disposed, Start raises DatabaseConfigurationEnded and then starts patch-management
 * and global-application work on background tasks that it does not wait for. Configurations must
 * be registered through AddConfiguration before Start, because the list is read only once there.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Miletia.AccountEngine;
using Miletia.BaseConfiguration;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Logging;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Web.Manager.Pulse;
using WebManager = Miletia.Dao.Repository.WebManager;
using WebService = Miletia.Dao.Repository.WebService;

namespace Miletia.Web.Manager.Engine
{
    public class ApplicationManager : IApplicationManager, IDaoExtension
    {
        /// <summary>
        /// Initialization event of the application database.
        /// </summary>
        public event DatabaseConfigurationEventHandler DatabaseConfigurationEnded;

        #region IDaoExtension implementation

        string IDaoExtension.Name => "ApplicationManager";

        bool IDaoExtension.RunSynchronously => true;

        /// <summary>
        /// All five steps use the same context, so they share its DAO factory and transaction.
        /// </summary>
        void IDaoExtension.Start()
        {
            // database initialize process
            using (var daoContext = DaoContext.Create(false))
            {
                InitializeConfiguration(daoContext);
                InitializeReporting(daoContext);
                Miletia.Web.Manager.Engine.DatabaseManager.Update(daoContext.DaoFactory, daoContext.Transaction);
                CheckAndInitializeUsers(daoContext);
                CreateWelcomeNotification(daoContext);
            }

            // Subscribers run on the thread that called Start, after the context is disposed and
            // before either background task is queued.
            DatabaseConfigurationEnded?.Invoke();

            // Neither task is awaited, so Start returns while they may still be running, and their
            // exceptions never reach the caller.
            Task.Run(() =>
            { // Launched in a task because perl command may be stuck
                Miletia.Manager.Engines.PatchManagement.PatchManagementEngine.UpdateAllPatchManagementAgentInformation();
            });

            Task.Run(() =>
            {
                GlobalApplicationDaoHelper.Instance.CheckAndInitializeGlobalApplication();
            });
        }
        #endregion

        #region IApplicationManager implementation
        private readonly ILogger _logger;

        public ApplicationManager()
        {
            _logger = Miletia.Common.Logging.Logger.GetLogger(this);
            configurations = new List<ConfigurationBase>();
        }

        /// <summary>
        /// Null configurations are ignored. Duplicates are not filtered, so registering the same
        /// instance twice makes InitializeConfiguration check it twice.
        /// </summary>
        public void AddConfiguration(ConfigurationBase configuration)
        {
            if (configuration != null)
            {
                lock (configurations)
                {
                    configurations.Add(configuration);
                }
            }
        }

        /// <summary>
        /// Reloads the stored configuration before the checks run, and saves it back only when at
        /// least one check returns true.
        /// </summary>
        private void InitializeConfiguration(DaoContext context)
        {
            _logger.Info("############################### Load configuration ###############################");
            var daoConfig = context.CreateManagerConfiguration();

            // load current configuration
            daoConfig.LoadOrReloadConfiguration();

            // check configurations
            bool hasChanged = false;
            lock (configurations)
            {
                // The non-short-circuit |= keeps calling every CheckConfiguration after one
                // returns true; for results false, true, false, all three run and hasChanged ends
                // true.
                foreach (var configuration in configurations)
                    hasChanged |= configuration.CheckConfiguration(); // Cumulates booleans
            }

            // if a configuration has changed, the result is stored
            if (hasChanged)
                daoConfig.SaveCurrentConfiguration();
            _logger.Info("############################# End load configuration #############################");
        }

        /// <summary>
        /// The locked layouts and filters are both set up through the same request DAO, then the
        /// specific SQL functions are saved, all inside the caller's transaction.
        /// </summary>
        private void InitializeReporting(DaoContext daoContext)
        {
            var daoRequest = daoContext.Create<WebService.DaoRequest>();
            ReportingInitializer.InitLockedLayouts(daoRequest);
            ReportingInitializer.InitLockedFilters(daoRequest);

            var daoSqlFunction = daoContext.Create<WebService.DaoSqlFunction>();
            daoSqlFunction.SaveSpecificFunctions();
        }

        /// <summary>
        /// Builds an AccountManager over six DAOs from the same context, so its account check runs
        /// in the start-up transaction.
        /// </summary>
        private void CheckAndInitializeUsers(DaoContext daoContext)
        {
            WebManager.DaoUser daoUser = daoContext.Create<WebManager.DaoUser>();
            WebManager.DaoRole daoRole = daoContext.Create<WebManager.DaoRole>();
            WebManager.DaoUserProfile daoUserProfile = daoContext.Create<WebManager.DaoUserProfile>();
            Miletia.Dao.Repository.Monitoring.DaoMonitoringRule daoMonitoringRule = daoContext.Create<Miletia.Dao.Repository.Monitoring.DaoMonitoringRule>();
            Miletia.Dao.Repository.Common.DaoRecipe daoRecipe = daoContext.Create<Miletia.Dao.Repository.Common.DaoRecipe>();
            Miletia.Dao.Repository.Groups.DaoGroupManual daoGroupManual = daoContext.Create<Miletia.Dao.Repository.Groups.DaoGroupManual>();

            AccountManager accountManager = new AccountManager(daoUser, daoRole, daoUserProfile, daoMonitoringRule, daoRecipe, daoGroupManual);
            accountManager.CheckAndInitialize(daoContext.Transaction);
        }

        private void CreateWelcomeNotification(DaoContext daoContext)
        {
            var daoNotif = daoContext.Create<WebManager.DaoNotification>();
            // Creates the notification only when none of type Undefined exists, so a restart after
            // one has been saved adds no second one.
            if (daoNotif.GetByType(TriggerType.Undefined).Count == 0)
            {
                var notif = new NotificationPoco
                {
                    CreationDate = System.DateTime.UtcNow,
                    Type = TriggerType.Undefined
                };
                daoNotif.Save(notif);
            }
        }
        /// <summary>
        /// Does nothing for a null value or a blank key. Strings are stored as they are; other
        /// values are stored via ToString, so the int 42 becomes "42" and true becomes "True".
        /// </summary>
        public void SetConfig(string key, object value)
        {
            if (value != null && !string.IsNullOrWhiteSpace(key))
            {
                if (value is string)
                {
                    WebManager.DaoManagerConfiguration.SetConfig(key, value as string);
                    return;
                }
                WebManager.DaoManagerConfiguration.SetConfig(key, value.ToString());
            }
        }

        /// <summary>
        /// Returns null for a null, empty or whitespace key without touching storage; otherwise
        /// returns whatever DaoManagerConfiguration.GetConfig gives for the key.
        /// </summary>
        public string GetConfig(string key)
        {
            string value = null;

            if (!string.IsNullOrWhiteSpace(key))
                value = WebManager.DaoManagerConfiguration.GetConfig(key);

            return value;
        }
        #endregion

        /// <summary>
        /// Registered configurations, shared by AddConfiguration and InitializeConfiguration, which
        /// both lock on the list itself.
        /// </summary>
        readonly IList<ConfigurationBase> configurations;
    }
}
