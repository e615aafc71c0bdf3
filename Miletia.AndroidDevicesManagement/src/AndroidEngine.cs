/*
 * Keeps local database records of Android enterprises, policies, enrollment tokens, devices and
 * command operations in step with the Android Management API and the Pub/Sub topics and
 * subscriptions that deliver its notifications. One shared engine is built through CreateInstance.
 * The host calls IDaoExtension.Start, which checks every stored enterprise in a background task
 * and starts the notification queue and the expired-token cleanup. Incoming device data goes from
 * ProcessDevice into TranslateDevice, which turns it into agent, pulse, identity and inventory
 * records. Web commands go through ProcessCommand to a connector call and SaveOperation, and
 * finished operations come back through ProcessOperation, which builds a CommandResponse and
 * raises CommandCompleted. Most public methods work inside a DaoTransaction passed in by the
 * caller, and several commit it themselves; logging and UI refreshes are attached to
 * TransactionCommitted so they follow the commit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NHibernate;
using QRCoder;
using Miletia.AndroidDevicesManagement.Dao;
using Miletia.AndroidDevicesManagement.Dao.Models;
using Miletia.AndroidDevicesManagement.Dao.Mappings;
using Miletia.AndroidDevicesManagement.Dao.Mappings.ReadOnly;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.AndroidDevicesManagement.Dao.Repository;
using Miletia.AndroidDevicesManagement.gapi;
using Miletia.AndroidDevicesManagement.gapi.connectors;
using Miletia.AndroidDevicesManagement.gapi.models;
using Miletia.AndroidDevicesManagement.gapi.models.applications;
using Miletia.AndroidDevicesManagement.gapi.models.devices;
using Miletia.AndroidDevicesManagement.gapi.models.commands;
using Miletia.AndroidDevicesManagement.gapi.models.enrollment_tokens;
using Miletia.AndroidDevicesManagement.gapi.models.enterprises;
using Miletia.AndroidDevicesManagement.gapi.models.log_events;
using Miletia.AndroidDevicesManagement.gapi.models.operations;
using Miletia.AndroidDevicesManagement.gapi.models.policies;
using Miletia.AndroidDevicesManagement.gapi.models.pubsub;
using Miletia.AndroidDevicesManagement.gapi.models.signupurls;
using Miletia.AndroidDevicesManagement.gapi.models.subscriptions;
using Miletia.AndroidDevicesManagement.gapi.models.topics;
using Miletia.AndroidDevicesManagement.gapi.models.webtokens;
using Miletia.AndroidDevicesManagement.Manager.Commands;
using Miletia.AndroidDevicesManagement.Manager.Models;
using Miletia.AndroidDevicesManagement.Models;
using Miletia.Async;
using Miletia.Async.EventArgs;
using Miletia.BaseConfiguration.Models;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Models;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Models;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Identity;
using Miletia.Dao.Repository.WebManager;
using Miletia.LicenseEngine;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Identity;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Web.Server.Administration;
using Group = Miletia.Manager.Common.Domain.Groups.Group;
using EnterpriseType = Miletia.AndroidDevicesManagement.gapi.models.enterprises.EnterpriseType;
using Status = Miletia.AndroidDevicesManagement.gapi.models.operations.Status;
using Task = System.Threading.Tasks.Task;
using Utils = Miletia.Common.Utils.Utils;

namespace Miletia.AndroidDevicesManagement
{
    /// <summary>
    /// Serves as a DAO extension, so the host starts it and collects its NHibernate mapping types,
    /// and as the IEngine that answers whether an enterprise may be registered. Remote calls go
    /// through connectors made by _connectorFactory for _project, and database access goes through
    /// DAOs made by _daoAndroidFactory on whichever transaction a method receives.
    /// </summary>
    public class AndroidEngine : IDaoExtension, IDaoMappingsContainer, IEngine
    {
        /// <summary>
        /// The single engine returned by every CreateInstance call. Once it is set it is never
        /// replaced, so a later call gets the first instance whatever server or license manager it
        /// passes.
        /// </summary>
        private static AndroidEngine _instance;

        /// <summary>
        /// Set by the first CreateInstance call and used only by MapPath, so MapPath needs
        /// CreateInstance to have run before it.
        /// </summary>
        private static Func<string, string> _serverPathMapper;

        private readonly ILogger _logger;

        private readonly DaoAndroidFactory _daoAndroidFactory;

        private readonly ConnectorFactory _connectorFactory;

        private readonly IProject _project;

        private readonly ILicenseManager _licenseManager;

        private readonly AsyncRequestEngine _asyncEngine;

        /// <summary>
        /// The HTTPS endpoint combined with the signup callback path. Each registration URL adds
        /// its own enterpriseIdentifier query parameter to this base.
        /// </summary>
        private readonly Uri _callbackUrl;

        /// <summary>
        /// The push URL given to every Pub/Sub subscription this engine creates. It also decides
        /// ownership: a subscription whose push endpoint is different belongs to another manager
        /// instance and is left alone, see CheckEnterprise and DeleteTopicAndSubscription.
        /// </summary>
        private readonly Uri _pushEndPoint;

        /// <summary>
        /// The bare HTTPS endpoint, sent as the parent frame URL when web tokens are created in
        /// GetWebToken.
        /// </summary>
        private readonly Uri _applicationsIframeUrl;

        /// <summary>
        /// Built once in the constructor and returned as it is by GetMappingTypes, so the list of
        /// mapped Android tables is fixed for the life of the engine.
        /// </summary>
        private readonly Type[] _mappingTypes;

        /// <summary>
        /// Guards _isRunning, which Start writes while IsRunning may be read from other threads.
        /// </summary>
        private readonly object _isRunningLocker = new object();

        /// <summary>
        /// Serialises every use of _notificationQueue, both its creation in Start and each
        /// AddToQueue call from ProcessNotification.
        /// </summary>
        private readonly object _notificationQueueLocker = new object();

        private bool _isRunning;

        /// <summary>
        /// Stays null until Start has run, because it is created only when the Android feature is
        /// enabled in configuration.
        /// </summary>
        private NotificationQueue _notificationQueue;

        /// <summary>
        /// Copied from configuration in Start. IsEndUserInstallation, CreateEnterprise,
        /// TranslateDevice and other methods read it to decide group handling.
        /// </summary>
        private InstallationType _installationType;

        /// <summary>
        /// Only the keys whose value is true are sent to the API as enabled notification types.
        /// CheckTopicAndSubscription compares that array with the enterprise's current list in
        /// order, so adding a key or setting a value to false makes the next check patch the
        /// enterprise again.
        /// </summary>
        private readonly IDictionary<NotificationType, bool> _notificationTypes =
            new Dictionary<NotificationType, bool>
            {
                { NotificationType.Enrollment, true },
                { NotificationType.StatusReport, true },
                { NotificationType.Command, true },
                { NotificationType.UsageLogs, true },
                { NotificationType.EnterpriseUpgrade, true }
            };

        /// <summary>
        /// Validates both arguments on every call, even after the engine exists, and then returns
        /// the shared instance, building it on the first call only.
        /// </summary>
        public static AndroidEngine CreateInstance(IServer server, Func<string, string> serverPathMapper, ILicenseManager licenseManager)
        {
            if (server == null)
            {
                throw new ArgumentNullException("server");
            }

            if (serverPathMapper == null)
            {
                throw new ArgumentNullException("serverPathMapper");
            }

            // EnsureInitialized assigns the field only while it is still null, so the first
            // caller's mapper stays in place for the life of the process.
            LazyInitializer.EnsureInitialized(ref _serverPathMapper, () => serverPathMapper);
            // Same rule for the engine: concurrent first calls may each run the factory, but only
            // one instance is published and returned to all of them, and later arguments are
            // ignored.
            return LazyInitializer.EnsureInitialized(ref _instance, () => new AndroidEngine(server, licenseManager));
        }

        internal static string MapPath(string relativePath)
        {
            // Turns a relative path into a server path with the mapper saved by CreateInstance.
            return _serverPathMapper(relativePath);
        }

        private AndroidEngine(IServer server, ILicenseManager licenseManager)
        {
            if (server == null)
            {
                throw new ArgumentNullException("server");
            }

            // The callback, push and iframe URLs are all built from this endpoint, so the
            // constructor fails at once when the server cannot supply one rather than producing
            // unusable URLs later.
            var httpsEndPoint = server.GetHttpsEndPoint();
            if (httpsEndPoint == null)
            {
                throw new ArgumentException("Unable to retrieve the HTTPS endpoint");
            }

            _logger = Logger.GetLogger(this, AndroidConstants.ANDROID_LOGGER_NAME);
            _callbackUrl = new Uri(httpsEndPoint, AndroidConstants.SIGNUP_URL_CALLBACK_PATH);
            _pushEndPoint = new Uri(httpsEndPoint, AndroidConstants.PUSH_URL_PATH);
            _applicationsIframeUrl = httpsEndPoint;
            // The project identifier becomes part of every topic and subscription name built here
            // and is compared against stored enterprises at start, so the whole engine works for
            // exactly one project.
            _project = new Project();
            _logger.Info("Credential loaded for project: " + _project.Identifier);
            _daoAndroidFactory = new DaoAndroidFactory();
            _connectorFactory = new ConnectorFactory(_project);
            _licenseManager = licenseManager;
            _asyncEngine = AsyncRequestEngine.Instance;
            // The order is the order of registration with the DAO layer. A new mapping class must
            // be added here or its table stays unmapped.
            _mappingTypes =
                new List<Type>()
                    .Add<AndroidSignupUrlMap>()
                    .Add<AndroidEnterpriseMap>()
                    .Add<AndroidPolicyMap>()
                    .Add<AndroidEnrollmentTokenMap>()
                    .Add<AndroidPubSubNotificationMap>()
                    .Add<AndroidDeviceMap>()
                    .Add<AndroidDeviceAgentMap>()
                    .Add<AndroidOperationMap>()
                    .Add<AndroidDeviceAgentReadOnlyMap>()
                    .ToArray();
        }

        #region IDaoExtension implementation

        string IDaoExtension.Name
        {
            get { return AndroidConstants.ANDROID_ENGINE_NAME; }
        }

        bool IDaoExtension.RunSynchronously
        {
            get { return false; }
        }

        /// <summary>
        /// Returns the array built in the constructor rather than a copy, so callers share the same
        /// instance.
        /// </summary>
        Type[] IDaoMappingsContainer.GetMappingTypes()
        {
            return _mappingTypes;
        }

        /// <summary>
        /// Opens its own transaction, reads the feature flag, and starts the feature only when it
        /// is enabled. Whether start succeeds or throws, the finally block commits and closes the
        /// session, so TransactionCommitted handlers registered during start, such as the
        /// per-enterprise processing tasks, are triggered from that commit.
        /// </summary>
        void IDaoExtension.Start()
        {
            var daoTransaction = _daoAndroidFactory.CreateDaoTransaction();
            daoTransaction.Begin();
            daoTransaction.IsReadOnly = true;
            _logger.Info("############################ Initialize Android Devices Management #############################");
            try
            {
                var daoManagerConfiguration = _daoAndroidFactory.CreateDaoManagerConfiguration(daoTransaction);
                // With the feature flag off nothing else runs: _isRunning stays false,
                // _notificationQueue stays null and no enterprise is processed.
                if (!daoManagerConfiguration.RetrieveConfig<bool>(AndroidConstants.DBCONFIG_ENABLED_FEATURE))
                {
                    _logger.Info("Android feature is not enabled");
                }
                else
                {
                    // The installation type decides end-user behaviour such as binding enterprises
                    // to the root group. The clean-on-start flag is passed to the notification
                    // queue so it can clear pending items when it is created.
                    var installationType = daoManagerConfiguration.RetrieveConfig<InstallationType>("GLOBAL.INSTALLATION_TYPE");
                    var cleanNotificationQueueOnStart = daoManagerConfiguration.RetrieveConfig<bool>(AndroidConstants.DBCONFIG_CLEAN_NOTIFICATION_QUEUE_ON_START);
                    Start(daoTransaction, installationType, cleanNotificationQueueOnStart);
                }

                _logger.Info("Android feature is running: " + (IsRunning ? "yes" : "no"));
                _logger.Info("############################ Android Devices Management has been successfully initialized #############################");
            }
            catch
            {
                _logger.Info("############################ Android Devices Management has been initialized with failure #############################");
                // The failure is logged and rethrown so the host sees it, while the finally block
                // still commits and closes the session.
                throw;
            }
            finally
            {
                // Committing here is what runs the TransactionCommitted handlers added by
                // InitializeEnterprises, which start one background task per enterprise.
                daoTransaction.Commit();
                daoTransaction.CloseSession();
            }
        }

        /// <summary>
        /// The steps run in a fixed order: project check, enterprise status reset, setting the
        /// installation type and running flag, creating the notification queue, and then starting
        /// token cleanup. A project mismatch throws before any enterprise is touched and leaves the
        /// feature stopped.
        /// </summary>
        private void Start(DaoTransaction daoTransaction, InstallationType installationType, bool cleanNotificationQueueOnStart)
        {
            _logger.Info("Start Android Devices Management feature");
            var daoAndroidEnterprise = _daoAndroidFactory.CreateDaoAndroidEnterprise(daoTransaction);
            // A database with no enterprises passes at once. One that has enterprises must belong
            // to the current project identifier, or the module refuses to start.
            if (!daoAndroidEnterprise.IsEmpty && !daoAndroidEnterprise.IsValidProject(_project.Identifier))
            {
                lock (_isRunningLocker)
                {
                    _isRunning = false;
                }
                _logger.Error("Unable to start the Android module: EnterprisesProjectNotMatch");
                throw new AndroidDevicesManagementException(Localization.Instance["AndroidDevicesManagement_ErrorWhileStartingFeature"]);
            }

            // Every stored enterprise is set to Checking here. The real checks run only after the
            // caller commits, in background tasks started by the commit handlers.
            InitializeEnterprises(daoTransaction, daoAndroidEnterprise);

            _installationType = installationType;
            lock (_isRunningLocker)
            {
                _isRunning = true;
            }

            // The queue gets this engine and the DAO factory so that it can call back into
            // ProcessDevice, ProcessOperation and similar methods with its own transactions.
            var notificationQueueConfiguration = new NotificationQueueConfiguration
            {
                Engine = this,
                DaoFactory = _daoAndroidFactory,
                CleanOnStart = cleanNotificationQueueOnStart
            };
            lock (_notificationQueueLocker)
            {
                _notificationQueue = NotificationQueue.InitializeQueue(notificationQueueConfiguration);
            }

            // Started last and not awaited. Expired tokens are cleaned on a thread-pool task while
            // start returns.
            StartCleaningProcess();
        }

        /// <summary>
        /// Keeps only the keys marked true, in the order the dictionary enumerates them. That order
        /// matters to the SequenceEqual check in CheckTopicAndSubscription.
        /// </summary>
        private NotificationType[] GetEnabledNotificationTypes()
        {
            return _notificationTypes.Where(x => x.Value).Select(x => x.Key).ToArray();
        }

        #endregion IDaoExtension implementation

        #region IEngine implementation

        /// <summary>
        /// End-user installations may hold at most one enterprise and other installations have no
        /// limit. For example, EndUser with 0 stored enterprises returns true, EndUser with 1
        /// returns false, and any other type with 3 returns true.
        /// </summary>
        public bool CanRegisterEnterprise(DaoTransaction daoTransaction, InstallationType installationType)
        {
            var daoAndroidEnterprise = _daoAndroidFactory.CreateDaoAndroidEnterprise(daoTransaction);
            var enterprisesCount = daoAndroidEnterprise.CountAllEnterprises();
            return installationType != InstallationType.EndUser || enterprisesCount == 0;
        }

        #endregion IEngine implementation

        /// <summary>
        /// Value indicating whether the Android feature is running or not.
        /// </summary>
        public bool IsRunning
        {
            // Read under the same lock Start uses for writes, so another thread sees the latest
            // value.
            get
            {
                lock (_isRunningLocker)
                {
                    return _isRunning;
                }
            }
        }

        /// <summary>
        /// Value indicating whether the installation type is REX or not.
        /// </summary>
        public bool IsEndUserInstallation
        {
            // Read without a lock; the value is set once by Start.
            get { return _installationType == InstallationType.EndUser; }
        }

        /// <summary>
        /// Raised from ProcessOperation when a finished operation yields a CommandResponse.
        /// Handlers receive the same transaction and may end it; ProcessOperation begins it again
        /// afterwards.
        /// </summary>
        public event AndroidDeviceCommandCompletedHandler CommandCompleted;

        /// <summary>
        /// Marks each enterprise Checking and attaches two handlers per enterprise: a commit starts
        /// its processing task and a rollback logs that it was not updated. Nothing remote happens
        /// until the caller commits.
        /// </summary>
        private void InitializeEnterprises(DaoTransaction daoTransaction, DaoAndroidEnterprise daoAndroidEnterprise)
        {
            foreach (var enterprisePoco in daoAndroidEnterprise.GetAll())
            {
                enterprisePoco.Status = EnterpriseStatus.Checking;
                daoAndroidEnterprise.Update(enterprisePoco);

                // The foreach variable is a new variable on each pass, so each lambda keeps its
                // own enterprise and not the last one of the loop.
                daoTransaction.TransactionRollbacked += () => _logger.Error("Enterprise not updated => " + AndroidUtils.GetFriendlyName(enterprisePoco));
                daoTransaction.TransactionCommitted += () =>
                {
                    _logger.Info("Updated enterprise => " + AndroidUtils.GetFriendlyName(enterprisePoco));
                    StartTaskForProcessingEnterprise(enterprisePoco.Name);
                };
            }
        }

        /// <summary>
        /// Runs LoadEnterprise on a thread-pool task and reports the outcome through two
        /// continuations, one for a fault and one for success. The caller does not wait for the
        /// task, so the method returns at once.
        /// </summary>
        private void StartTaskForProcessingEnterprise(string enterpriseName)
        {
            var task = new Task(() => LoadEnterprise(enterpriseName));

            // t.Exception is an AggregateException that wraps what LoadEnterprise threw; its
            // InnerException is logged so the real cause shows up.
            task.ContinueWith(t => _logger.Error("[FAILURE] Unable to process enterprise '" + enterpriseName + "'", t.Exception?.InnerException), TaskContinuationOptions.OnlyOnFaulted);
            task.ContinueWith(t => _logger.Info("[SUCCESS] The enterprise '" + enterpriseName + "' has been successfully processed"), TaskContinuationOptions.OnlyOnRanToCompletion);

            task.Start();
        }

        /// <summary>
        /// Runs on its own transaction and session. It reloads the enterprise by name, so it works
        /// with the committed state and not with the caller's objects. Every path ends with a
        /// commit that records a final status (Ignored, Deleted, Error, MissingGroup or Ready), or
        /// a deletion when another manager owns the subscription.
        /// </summary>
        private void LoadEnterprise(string enterpriseName)
        {
            Utils.SetThreadName("Load Android Enterprise: " + enterpriseName);
            DaoTransaction daoTransaction = null;

            try
            {
                daoTransaction = _daoAndroidFactory.CreateDaoTransaction();
                daoTransaction.Begin();

                var daoAndroidEnterprise = _daoAndroidFactory.CreateDaoAndroidEnterprise(daoTransaction);
                var androidEnterprisePoco = daoAndroidEnterprise.Get(enterpriseName);
                if (androidEnterprisePoco == null)
                {
                    // A missing record is not committed or marked; the exception only reaches the
                    // faulted continuation and its log.
                    throw new AndroidDevicesManagementException("Unable to find the enterprise " + enterpriseName);
                }

                // Attached before any branch, so the UI refresh follows whichever commit below
                // actually happens.
                daoTransaction.TransactionCommitted += () => _asyncEngine.RefreshAndroid(true);

                // Disabled enterprises are not checked remotely at all. They are only marked
                // Ignored and committed.
                if (!androidEnterprisePoco.Enabled)
                {
                    androidEnterprisePoco.Status = EnterpriseStatus.Ignored;
                    daoAndroidEnterprise.Update(androidEnterprisePoco);
                    daoTransaction.Commit();
                    return;
                }

                var enterprisesConnector = _connectorFactory.CreateForEnterprises();
                try
                {
                    var enterprise = enterprisesConnector.Get(androidEnterprisePoco.Name);
                    // A null from the API means the enterprise no longer exists remotely. The
                    // local record is kept but marked Deleted.
                    if (enterprise == null)
                    {
                        androidEnterprisePoco.Status = EnterpriseStatus.Deleted;
                        daoAndroidEnterprise.Update(androidEnterprisePoco);
                        daoTransaction.Commit();
                        return;
                    }

                    // Compares the two enum types through their integer values, so both enums must
                    // keep matching numeric values for this cast and the one below it.
                    if ((int)enterprise.EnterpriseType != (int)androidEnterprisePoco.Type)
                    {
                        androidEnterprisePoco.Type = (Dao.Pocos.EnterpriseType)enterprise.EnterpriseType;
                    }

                    // For a managed Google domain enterprise the remote display name replaces the
                    // local one and the type is forced to GoogleDomainEnterprise. For every other
                    // type the local display name wins and is pushed to the API in the branch
                    // below.
                    if (enterprise.EnterpriseType == EnterpriseType.ManagedGoogleDomain)
                    {
                        androidEnterprisePoco.Type = Dao.Pocos.EnterpriseType.GoogleDomainEnterprise;
                        androidEnterprisePoco.DisplayName = enterprise.DisplayName;
                        daoAndroidEnterprise.Update(androidEnterprisePoco);
                    }
                    else if (enterprise.DisplayName != androidEnterprisePoco.DisplayName)
                    {
                        // The remote enterprise takes the locally stored name, and the update mask
                        // limits the patch to the display name field.
                        enterprise.DisplayName = androidEnterprisePoco.DisplayName;
                        enterprisesConnector.Patch(enterprise.Name, enterprise, "enterpriseDisplayName");
                    }

                    // Runs the Pub/Sub, default policy, enrollment token and device checks and
                    // sets the final status on the record.
                    CheckEnterprise(daoTransaction, enterprisesConnector, daoAndroidEnterprise, androidEnterprisePoco, enterprise);

                    daoTransaction.Commit();
                }
                catch
                {
                    // Any remote or database failure is recorded as Error status and committed
                    // before the exception is rethrown, so the record does not stay in Checking.
                    androidEnterprisePoco.Status = EnterpriseStatus.Error;
                    daoAndroidEnterprise.Update(androidEnterprisePoco);
                    daoTransaction.Commit();
                    throw;
                }
            }
            finally
            {
                // The null check covers a failure in CreateDaoTransaction itself, when there is no
                // session to close.
                daoTransaction?.CloseSession();
            }
        }

        /// <summary>
        /// The Pub/Sub check comes first because a subscription pointing at another push endpoint
        /// means another manager instance owns the enterprise. The local record is then deleted and
        /// the remaining checks are skipped. Otherwise the default policy and enrollment tokens are
        /// synced, and devices are loaded only when the enterprise is bound to a top-level group.
        /// </summary>
        private void CheckEnterprise(DaoTransaction daoTransaction, EnterprisesConnector enterprisesConnector, DaoAndroidEnterprise daoAndroidEnterprise, AndroidEnterprisePoco androidEnterprisePoco, Enterprise enterprise)
        {
            var subscription = CheckTopicAndSubscription(enterprisesConnector, enterprise, daoAndroidEnterprise, androidEnterprisePoco);
            // System.Uri overloads != and compares the two URLs by value, not by reference.
            if (subscription.PushConfig.PushEndpoint != _pushEndPoint)
            {
                _logger.Info("The subscription found for enterprise '" + enterprise.Name + "' is not related to the current manager");
                daoAndroidEnterprise.Delete(androidEnterprisePoco);
                daoTransaction.TransactionCommitted += () => _logger.Info("The enterprise '" + enterprise.Name + "' managed by other instance has been deleted.");
                return;
            }

            CheckDefaultPolicy(androidEnterprisePoco, daoTransaction);
            LoadExistingEnrollmentTokens(daoTransaction, androidEnterprisePoco);
            // Only a group without a parent counts as valid. A missing or nested group is cleared
            // and the enterprise becomes MissingGroup, which also means its devices are not loaded
            // until a group is set through SetEnterpriseSettings.
            if (androidEnterprisePoco.Group == null || androidEnterprisePoco.Group.Parent != null)
            {
                androidEnterprisePoco.Group = null;
                androidEnterprisePoco.Status = EnterpriseStatus.MissingGroup;
            }
            else
            {
                LoadExistingDevices(daoTransaction, androidEnterprisePoco);
                androidEnterprisePoco.Status = EnterpriseStatus.Ready;
            }

            daoAndroidEnterprise.Update(androidEnterprisePoco);
        }

        /// <summary>
        /// Asks the API for a new signup URL whose callback carries a fresh GUID, saves the name,
        /// URL, GUID and UTC creation time, and commits the caller's transaction. CreateEnterprise
        /// later uses the GUID from the callback to find this record again.
        /// </summary>
        private AndroidSignupUrlPoco CreateEnterpriseRegistrationUrl(DaoTransaction daoTransaction, DaoAndroidSignupUrl daoAndroidSignupUrl = null, string userEmail = null)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            if (daoAndroidSignupUrl == null)
            {
                daoAndroidSignupUrl = _daoAndroidFactory.CreateDaoAndroidSignupUrl(daoTransaction);
            }

            var signupUrlsConnector = _connectorFactory.CreateForSignupUrls();
            var guid = Guid.NewGuid();
            // The GUID is the only link between the callback request and this record, because the
            // callback URL is the one place where it is given to the API.
            var callbackUri = new UriBuilder(_callbackUrl).AddQueryParameter("enterpriseIdentifier", guid).Uri;
            var apiSignupUrl = signupUrlsConnector.Create(callbackUri, userEmail);
            _logger.Info("A new signup URL has been registered in project " + _project.Identifier + ": " + apiSignupUrl.Name);
            var signupUrlPoco = new AndroidSignupUrlPoco
            {
                EnterpriseIdentifier = guid,
                Name = apiSignupUrl.Name,
                RegistrationUrl = apiSignupUrl.RegistrationUrl,
                CreationDate = DateTime.UtcNow
            };
            daoAndroidSignupUrl.Save(signupUrlPoco);
            // This method commits the caller's transaction, including any other pending changes in
            // it.
            daoTransaction.Commit();
            return signupUrlPoco;
        }

        /// <summary>
        /// Keeps at most one live signup URL. It returns the first stored one while it is recent
        /// enough; otherwise it deletes that one and creates a new one.
        /// </summary>
        public AndroidSignupUrlPoco GetEnterpriseRegistrationUrl(DaoTransaction daoTransaction, string userEmail)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            var daoAndroidSignupUrl = _daoAndroidFactory.CreateDaoAndroidSignupUrl(daoTransaction);
            var existingSignupUrl = daoAndroidSignupUrl.GetAll().FirstOrDefault();
            if (existingSignupUrl != null)
            {
                // A URL stays valid for 30 minutes after CreationDate. One created 29 minutes ago
                // is returned as it is; one created exactly 30 minutes ago is deleted, committed,
                // and replaced.
                if (existingSignupUrl.CreationDate.AddMinutes(30) <= DateTime.UtcNow)
                {
                    daoAndroidSignupUrl.Delete(existingSignupUrl);
                    daoTransaction.Commit();
                }
                else
                {
                    return existingSignupUrl;
                }
            }
            return CreateEnterpriseRegistrationUrl(daoTransaction, daoAndroidSignupUrl, userEmail);
        }

        /// <summary>
        /// Finds the signup record for the GUID from the callback. An unknown GUID is an error, not
        /// a null result.
        /// </summary>
        private AndroidSignupUrlPoco GetSignupUrl(DaoAndroidSignupUrl daoAndroidSignupUrl, Guid enterpriseIdentifier)
        {
            if (enterpriseIdentifier == Guid.Empty)
            {
                throw new ArgumentNullException("enterpriseIdentifier");
            }

            var signupUrl = daoAndroidSignupUrl.Get(enterpriseIdentifier);
            if (signupUrl != null)
            {
                return signupUrl;
            }

            throw new AndroidDevicesManagementException(
                Localization.Instance["AndroidDevicesManagement_SignupUrlNotFound"], enterpriseIdentifier);
        }

        /// <summary>
        /// Completes signup: it exchanges the signup URL name and the callback token for an
        /// enterprise, saves or refreshes the local record, deletes the consumed signup URL,
        /// commits, and starts background processing after the commit. The UI model returned
        /// afterwards is built from the committed record.
        /// </summary>
        public AndroidEnterpriseModel CreateEnterprise(DaoTransaction daoTransaction, Guid enterpriseIdentifier, string enterpriseToken)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            if (enterpriseIdentifier == Guid.Empty)
            {
                throw new ArgumentNullException("enterpriseIdentifier");
            }

            if (string.IsNullOrWhiteSpace(enterpriseToken))
            {
                throw new ArgumentNullException("enterpriseToken");
            }

            var enterprisesConnector = _connectorFactory.CreateForEnterprises();
            var daoAndroidSignupUrl = _daoAndroidFactory.CreateDaoAndroidSignupUrl(daoTransaction);
            var daoAndroidEnterprise = _daoAndroidFactory.CreateDaoAndroidEnterprise(daoTransaction);
            var signupUrl = GetSignupUrl(daoAndroidSignupUrl, enterpriseIdentifier);
            // The enterprise name returned by the API must have the expected enterprises/ prefix
            // form before it is used as a lookup key and in topic and subscription names.
            var enterprise = enterprisesConnector.Create(signupUrl.Name, enterpriseToken);
            if (!enterprise.Name.IsValidEnterpriseName())
            {
                throw new AndroidDevicesManagementException("The name of the enterprise does not match to the expected format: 'enterprises/{enterpriseId}");
            }

            // A second signup for the same enterprise refreshes the display name, topic and status
            // of the existing record instead of saving a duplicate.
            var androidEnterprisePoco = daoAndroidEnterprise.Get(enterprise.Name);
            if (androidEnterprisePoco != null)
            {
                _logger.Info("The enterprise '" + enterprise.Name + "' already exists in project " + _project.Identifier);
                androidEnterprisePoco.DisplayName = RetrieveDisplayName(enterprise);
                androidEnterprisePoco.PubSubTopic = enterprise.Topic;
                androidEnterprisePoco.Status = EnterpriseStatus.Checking;
                daoAndroidEnterprise.Update(androidEnterprisePoco);
            }
            else
            {
                androidEnterprisePoco = new AndroidEnterprisePoco
                {
                    ProjectId = _project.Identifier,
                    Name = enterprise.Name,
                    Identifier = signupUrl.EnterpriseIdentifier,
                    DisplayName = RetrieveDisplayName(enterprise),
                    Origin = EnterpriseOrigin.Local,
                    Enabled = true,
                    PubSubTopic = enterprise.Topic,
                    Status = EnterpriseStatus.Creating,
                    Type = (Dao.Pocos.EnterpriseType)enterprise.EnterpriseType
                };
                // End-user installations bind a new enterprise straight to the root group. Other
                // installations leave the group empty, so the first processing pass marks the
                // enterprise MissingGroup.
                if (_installationType == InstallationType.EndUser)
                {
                    var daoGroupManual = _daoAndroidFactory.CreateDaoGroupManual(daoTransaction);
                    androidEnterprisePoco.Group = daoGroupManual.GetRootGroup();
                }

                daoAndroidEnterprise.Save(androidEnterprisePoco);
                daoTransaction.TransactionCommitted += () =>
                {
                    _logger.Info("The enterprise '" + enterprise.Name + "' has been created in project " + _project.Identifier);
                    _asyncEngine.RefreshAndroid(true);
                };
            }

            // Registered for both the new and the existing record, so each signup ends with a full
            // background check of the enterprise.
            daoTransaction.TransactionCommitted += () => StartTaskForProcessingEnterprise(androidEnterprisePoco.Name);
            // The signup URL is consumed by this exchange and is deleted in the same commit as the
            // enterprise changes.
            daoAndroidSignupUrl.Delete(signupUrl);
            daoTransaction.Commit();
            // Called after Commit on the same transaction object, so the DAO query runs after the
            // changes above are committed.
            return daoAndroidEnterprise.GetForUi(androidEnterprisePoco, IsEndUserInstallation);
        }

        /// <summary>
        /// Reuses the enterprise's topic when it still exists and its enabled notification types
        /// already equal ours; otherwise CreateTopic gets or creates the topic and patches the
        /// enterprise. Then it returns this manager's subscription on that topic, creating one if
        /// none exists.
        /// </summary>
        private Subscription CheckTopicAndSubscription(EnterprisesConnector enterprisesConnector, Enterprise enterprise, DaoAndroidEnterprise daoAndroidEnterprise, AndroidEnterprisePoco androidEnterprisePoco)
        {
            if (enterprisesConnector == null)
            {
                throw new ArgumentNullException("enterprisesConnector");
            }

            if (enterprise == null)
            {
                throw new ArgumentNullException("enterprise");
            }

            if (daoAndroidEnterprise == null)
            {
                throw new ArgumentNullException("daoAndroidEnterprise");
            }

            if (androidEnterprisePoco == null)
            {
                throw new ArgumentNullException("androidEnterprisePoco");
            }

            // Access an existing topic or create a new one.
            Topic topic = null;
            // The topic name reported by the API replaces the stored one before the lookup, so
            // GetTopic checks the remote value.
            if (!string.IsNullOrWhiteSpace(enterprise.Topic))
            {
                androidEnterprisePoco.PubSubTopic = enterprise.Topic;
                topic = GetTopic(androidEnterprisePoco);
            }

            // SequenceEqual compares in order, so the same set of types listed in another order
            // also leads to CreateTopic and a new patch of the enterprise.
            if (topic == null || !enterprise.EnabledNotificationTypes.SequenceEqual(GetEnabledNotificationTypes()))
            {
                topic = CreateTopic(enterprisesConnector, daoAndroidEnterprise, androidEnterprisePoco);
            }
            else
            {
                _logger.Info("Enabled enterprise notifications: " + string.Join(", ", enterprise.EnabledNotificationTypes));
            }

            // Access an existing subscription or create a new one.
            return GetSubscription(androidEnterprisePoco, topic) ?? CreateSubscription(androidEnterprisePoco, topic);
        }

        /// <summary>
        /// The subscription name is derived from the project and the enterprise id, for example
        /// projects/P/subscriptions/provconnect-X for project P and extracted id X. GetSubscription
        /// looks for exactly that name. Push delivery goes to _pushEndPoint.
        /// </summary>
        private Subscription CreateSubscription(AndroidEnterprisePoco androidEnterprisePoco, Topic topic)
        {
            if (androidEnterprisePoco == null)
            {
                throw new ArgumentNullException("androidEnterprisePoco");
            }

            if (topic == null)
            {
                throw new ArgumentNullException("topic");
            }

            var identifier = androidEnterprisePoco.Name.ExtractEnterpriseId();
            var subscriptionName = string.Format("projects/{0}/subscriptions/provconnect-{1}", _project.Identifier, identifier);
            var subscription = new Subscription
            {
                Topic = topic.Name,
                PushConfig = new PushConfig { PushEndpoint = _pushEndPoint }
            };
            var subscriptionsConnector = _connectorFactory.CreateForSubscriptions();
            return subscriptionsConnector.Create(subscriptionName, subscription);
        }

        /// <summary>
        /// Gets the provconnect topic for the enterprise, or creates it when the get returns null,
        /// then patches the enterprise to use that topic with our notification types and stores the
        /// topic name the API returns.
        /// </summary>
        private Topic CreateTopic(EnterprisesConnector enterprisesConnector, DaoAndroidEnterprise daoAndroidEnterprise, AndroidEnterprisePoco androidEnterprisePoco)
        {
            if (enterprisesConnector == null)
            {
                throw new ArgumentNullException("enterprisesConnector");
            }

            if (daoAndroidEnterprise == null)
            {
                throw new ArgumentNullException("daoAndroidEnterprise");
            }

            if (androidEnterprisePoco == null)
            {
                throw new ArgumentNullException("androidEnterprisePoco");
            }

            var identifier = androidEnterprisePoco.Name.ExtractEnterpriseId();
            var topicName = string.Format("projects/{0}/topics/provconnect-{1}", _project.Identifier, identifier);
            var topicsConnector = _connectorFactory.CreateForTopics();
            // Get before create keeps a topic left over from an earlier run instead of trying to
            // create it twice.
            var topic = topicsConnector.Get(topicName) ?? topicsConnector.Create(topicName);
            var enterprise = new Enterprise
            {
                EnabledNotificationTypes = GetEnabledNotificationTypes(),
                Topic = topic.Name
            };

            _logger.Info("Enable enterprise notifications: " + string.Join(", ", enterprise.EnabledNotificationTypes));
            // The update mask names the two fields to change, so other enterprise settings are not
            // overwritten by the mostly empty object.
            enterprise = enterprisesConnector.Patch(androidEnterprisePoco.Name, enterprise, "enabledNotificationTypes,pubsubTopic");
            _logger.Info("Enabled enterprise notifications: " + string.Join(", ", enterprise.EnabledNotificationTypes));

            // The local record is updated only when the API returns a non-blank topic that differs
            // from the stored one.
            if (!string.IsNullOrWhiteSpace(enterprise.Topic) && androidEnterprisePoco.PubSubTopic != enterprise.Topic)
            {
                androidEnterprisePoco.PubSubTopic = enterprise.Topic;
                daoAndroidEnterprise.Update(androidEnterprisePoco);
            }

            // Returns the topic object from the get or create, not the patched enterprise, so the
            // caller can look up subscriptions on it.
            return topic;
        }

        /// <summary>
        /// Pages through the topic's subscription names, 20 at a time, until it finds the
        /// provconnect name for this enterprise, and then fetches that subscription in full. It
        /// returns null when a page has no names or when the pages run out.
        /// </summary>
        private Subscription GetSubscription(AndroidEnterprisePoco androidEnterprisePoco, Topic topic)
        {
            if (androidEnterprisePoco == null)
            {
                throw new ArgumentNullException("androidEnterprisePoco");
            }

            if (topic == null)
            {
                throw new ArgumentNullException("topic");
            }

            var identifier = androidEnterprisePoco.Name.ExtractEnterpriseId();
            var subscriptionName = string.Format("projects/{0}/subscriptions/provconnect-{1}", _project.Identifier, identifier);
            var subscriptionsConnector = _connectorFactory.CreateForSubscriptions();
            string pageToken = null;
            do
            {
                var subscriptionList = subscriptionsConnector.ListForTopic(topic, 20, pageToken);
                if (subscriptionList.SubscriptionsNames == null)
                {
                    // A page with no names list means there are no more subscriptions to look at,
                    // whatever the page token says.
                    break;
                }

                foreach (var currentSubscriptionName in subscriptionList.SubscriptionsNames)
                {
                    if (currentSubscriptionName == subscriptionName)
                    {
                        return subscriptionsConnector.Get(currentSubscriptionName);
                    }
                }

                pageToken = subscriptionList.NextPageToken;
            } while (!string.IsNullOrWhiteSpace(pageToken));

            return null;
        }

        /// <summary>
        /// Throws on a malformed stored topic name instead of calling the API with it. A valid name
        /// the API does not know gives null.
        /// </summary>
        private Topic GetTopic(AndroidEnterprisePoco androidEnterprisePoco)
        {
            if (androidEnterprisePoco == null)
            {
                throw new ArgumentNullException("androidEnterprisePoco");
            }

            if (!androidEnterprisePoco.PubSubTopic.IsValidTopicName())
            {
                throw new ArgumentException("Invalid topic name", "androidEnterprisePoco");
            }

            var topicsConnector = _connectorFactory.CreateForTopics();
            return topicsConnector.Get(androidEnterprisePoco.PubSubTopic);
        }

        /// <summary>
        /// Makes sure the enterprise's default policy exists both remotely and locally. A remote
        /// policy without a local row is imported with the description "Imported policy". A missing
        /// remote policy is created by patching a policy that carries only its name. The local row
        /// is saved with CanBeDeleted false, so DeletePolicy also refuses it as the default policy.
        /// </summary>
        private void CheckDefaultPolicy(AndroidEnterprisePoco androidEnterprisePoco, DaoTransaction daoTransaction)
        {
            var daoAndroidPolicy = _daoAndroidFactory.CreateDaoAndroidPolicy(daoTransaction);
            var isAlreadyExisting = false;
            var policiesConnector = _connectorFactory.CreateForPolicies();
            var policy = policiesConnector.Get(androidEnterprisePoco.DefaultPolicyName);
            if (policy != null)
            {
                isAlreadyExisting = true;
            }
            else
            {
                // This stub only carries the name; the Patch below creates the policy remotely
                // with API defaults.
                policy = new Policy { Name = androidEnterprisePoco.DefaultPolicyName };
            }

            // A local row that already exists is kept as it is, so an imported or edited default
            // policy is not overwritten on each check.
            var androidPolicyPoco = daoAndroidPolicy.Get(androidEnterprisePoco.DefaultPolicyName);
            if (androidPolicyPoco == null)
            {
                androidPolicyPoco = new AndroidPolicyPoco
                {
                    Name = androidEnterprisePoco.DefaultPolicyName,
                    DisplayName = androidEnterprisePoco.DefaultPolicyName.ExtractPolicyId(),
                    CreationDate = DateTime.UtcNow,
                    Description = isAlreadyExisting ? "Imported policy" : null,
                    AndroidEnterprise = androidEnterprisePoco,
                    ManagementType = AndroidManagementType.All,
                    RawPolicy = policy,
                    CanBeDeleted = false
                };
                daoAndroidPolicy.Save(androidPolicyPoco);
                daoTransaction.TransactionCommitted +=
                    () => _logger.Info("The policy '" + policy.Name + "' has been successfully " + (isAlreadyExisting ? "imported" : "created"));
            }

            // Patching runs only when the policy was missing remotely. An existing remote policy
            // is never changed here.
            if (!isAlreadyExisting)
            {
                policiesConnector.Patch(androidPolicyPoco.Name, policy);
            }
        }

        /// <summary>
        /// Refuses a policy name that exists remotely or locally, saves the local row, and then
        /// patches the policy to the API. The caller owns the commit, so a rollback after the
        /// remote patch leaves the remote policy in place without a local row.
        /// </summary>
        public void CreatePolicy(DaoTransaction daoTransaction, Guid enterpriseId, string displayName, string description, Policy policy)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            if (enterpriseId == Guid.Empty)
            {
                throw new ArgumentException("enterpriseId is empty guid", "enterpriseId");
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                throw new ArgumentNullException("displayName");
            }

            if (policy == null)
            {
                throw new ArgumentNullException("policy");
            }

            var androidEnterprisePoco = GetEnterprise(daoTransaction, enterpriseId);
            var policiesConnector = _connectorFactory.CreateForPolicies();
            if (policiesConnector.Get(policy.Name) != null)
            {
                throw new AndroidDevicesManagementException("The policy " + policy.Name + " is already existing");
            }

            var daoAndroidPolicy = _daoAndroidFactory.CreateDaoAndroidPolicy(daoTransaction);
            if (daoAndroidPolicy.Get(policy.Name) != null)
            {
                throw new AndroidDevicesManagementException("The policy " + policy.Name + " is already existing in database");
            }

            var androidPolicyPoco = new AndroidPolicyPoco
            {
                Name = policy.Name,
                DisplayName = displayName,
                CreationDate = DateTime.UtcNow,
                LastUpdateDate = DateTime.UtcNow,
                Description = description,
                AndroidEnterprise = androidEnterprisePoco,
                RawPolicy = policy,
                CanBeDeleted = true
            };
            daoAndroidPolicy.Save(androidPolicyPoco);
            daoTransaction.TransactionCommitted += () => _logger.Info("The policy '" + policy.Name + "' has been successfully created");
            policiesConnector.Patch(androidPolicyPoco.Name, policy);
        }

        /// <summary>
        /// Load enrollment tokens related to an existing enterprise against Google Play.
        /// </summary>
        /// <remarks>
        /// This method only processes enrollment tokens that match with the current project.
        /// </remarks>
        private void LoadExistingEnrollmentTokens(DaoTransaction daoTransaction, AndroidEnterprisePoco androidEnterprisePoco)
        {
            // Pages 20 tokens at a time for this enterprise and stops when a page has no tokens
            // list or no next page token.
            var connector = _connectorFactory.CreateForEnrollmentTokens();
            string pageToken = null;
            do
            {
                var enrollmentTokenList = connector.List(androidEnterprisePoco.Name, 20, pageToken);
                if (enrollmentTokenList.EnrollmentTokens == null)
                {
                    break;
                }

                LoadExistingEnrollmentTokens(daoTransaction, enrollmentTokenList.EnrollmentTokens);
                pageToken = enrollmentTokenList.NextPageToken;
            } while (!string.IsNullOrWhiteSpace(pageToken));
        }

        /// <summary>
        /// Only refreshes tokens that already have a local row. Remote tokens without one are
        /// logged and skipped, never imported.
        /// </summary>
        private void LoadExistingEnrollmentTokens(DaoTransaction daoTransaction, IEnumerable<EnrollmentToken> enrollmentTokens)
        {
            var daoAndroidEnrollmentToken = _daoAndroidFactory.CreateDaoAndroidEnrollmentToken(daoTransaction);
            foreach (var enrollmentToken in enrollmentTokens)
            {
                if (!enrollmentToken.Name.IsValidEnrollmentTokenName())
                {
                    // Ignore enrollment token not bound to current project.
                    continue;
                }

                var enrollmentTokenPoco = daoAndroidEnrollmentToken.Get(enrollmentToken.Name);
                if (enrollmentTokenPoco == null)
                {
                    _logger.Warn("Unable to retrieve the enrollment token '" + enrollmentToken.Name + "'.");
                    continue;
                }

                // Only the expiration date is taken from the API. The other stored fields keep
                // their local values.
                enrollmentTokenPoco.ExpirationDate = enrollmentToken.ExpirationDate;
                daoAndroidEnrollmentToken.Update(enrollmentTokenPoco);
                daoTransaction.TransactionCommitted += () => _logger.Debug("The enrollment token '" + enrollmentToken.Name + "' has been successfully updated.");
            }
        }

        /// <summary>
        /// Load devices related to an existing enterprise against Google Play.
        /// </summary>
        /// <remarks>
        /// This method only processes devices that match with the current project.
        /// </remarks>
        private void LoadExistingDevices(DaoTransaction daoTransaction, AndroidEnterprisePoco androidEnterprisePoco)
        {
            // Same paging as the tokens: 20 devices per page, stopping on a null list or a blank
            // next page token. Each valid device goes through ProcessDevice on the caller's
            // transaction.
            var connector = _connectorFactory.CreateForDevices();
            string pageToken = null;
            do
            {
                var devicesList = connector.List(androidEnterprisePoco.Name, 20, pageToken);
                if (devicesList.Devices == null)
                {
                    break;
                }

                foreach (var apiDevice in devicesList.Devices)
                {
                    if (!apiDevice.Name.IsValidDeviceName())
                    {
                        // Ignore device not bound to current project.
                        continue;
                    }

                    ProcessDevice(daoTransaction, apiDevice);
                }

                pageToken = devicesList.NextPageToken;
            } while (!string.IsNullOrWhiteSpace(pageToken));
        }

        /// <summary>
        /// The applied policy is used first and the requested policy second. A device with neither
        /// name throws NotSupportedException.
        /// </summary>
        private AndroidPolicyPoco GetPolicy(DaoTransaction daoTransaction, Device device)
        {
            string policyName;
            if (!string.IsNullOrWhiteSpace(device.AppliedPolicyName))
            {
                policyName = device.AppliedPolicyName;
            }
            else if (!string.IsNullOrWhiteSpace(device.PolicyName))
            {
                policyName = device.PolicyName;
            }
            else
            {
                throw new NotSupportedException("A device without defined policy is not yet supported");
            }

            return GetPolicy(daoTransaction, policyName);
        }

        /// <summary>
        /// The policy must exist locally. An unknown name throws ObjectNotFoundException and a
        /// blank name throws ArgumentNullException.
        /// </summary>
        private AndroidPolicyPoco GetPolicy(DaoTransaction daoTransaction, string policyName)
        {
            if (string.IsNullOrWhiteSpace(policyName))
            {
                throw new ArgumentNullException("policyName");
            }

            var daoAndroidPolicy = _daoAndroidFactory.CreateDaoAndroidPolicy(daoTransaction);
            var androidPolicyPoco = daoAndroidPolicy.Get(policyName);
            if (androidPolicyPoco != null)
            {
                return androidPolicyPoco;
            }

            throw new ObjectNotFoundException(policyName, typeof(AndroidPolicyPoco));
        }

        /// <summary>
        /// The policy must exist both remotely and locally. It is patched remotely first, and the
        /// local row is then updated only when the returned policy, display name or description
        /// differ, which also moves LastUpdateDate. The caller commits.
        /// </summary>
        public void UpdatePolicy(DaoTransaction daoTransaction, string displayName, string description, Policy policy)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                throw new ArgumentNullException("displayName");
            }

            if (policy == null)
            {
                throw new ArgumentNullException("policy");
            }

            var policiesConnector = _connectorFactory.CreateForPolicies();
            if (policiesConnector.Get(policy.Name) == null)
            {
                throw new AndroidDevicesManagementException("The policy " + policy.Name + " does not exist");
            }

            var daoAndroidPolicy = _daoAndroidFactory.CreateDaoAndroidPolicy(daoTransaction);
            var androidPolicyPoco = daoAndroidPolicy.Get(policy.Name);
            if (androidPolicyPoco == null)
            {
                throw new AndroidDevicesManagementException("The policy " + policy.Name + " is does not exist in database");
            }

            // The remote patch always happens, even when none of the local fields end up changing.
            policy = policiesConnector.Patch(androidPolicyPoco.Name, policy);
            var hasChanges = false;
            // The returned policy is stored only when it is non-null and differs from the stored
            // copy by Equals.
            if (policy != null && !policy.Equals(androidPolicyPoco.RawPolicy))
            {
                androidPolicyPoco.RawPolicy = policy;
                hasChanges = true;
            }

            if (displayName != androidPolicyPoco.DisplayName)
            {
                androidPolicyPoco.DisplayName = displayName;
                hasChanges = true;
            }

            if (description != androidPolicyPoco.Description)
            {
                androidPolicyPoco.Description = description;
                hasChanges = true;
            }

            if (!hasChanges)
            {
                return;
            }

            androidPolicyPoco.LastUpdateDate = DateTime.UtcNow;
            daoAndroidPolicy.Update(androidPolicyPoco);
            daoTransaction.TransactionCommitted += () => _logger.Info("The policy '" + androidPolicyPoco.Name + "' has been successfully updated");
        }

        /// <summary>
        /// Looks the enterprise up in the basic enterprise list, 20 per page, and returns its
        /// display name. It returns null when the enterprise is not listed.
        /// </summary>
        private string RetrieveDisplayName(Enterprise enterprise)
        {
            var enterpriseConnector = _connectorFactory.CreateForEnterprises();
            string pageToken = null;
            do
            {
                var enterpriseList = enterpriseConnector.List(20, pageToken, EnterpriseView.Basic);
                if (enterpriseList.Enterprises == null)
                {
                    break;
                }

                // SingleOrDefault throws when one page holds the same name twice; otherwise it
                // gives the one match or null.
                var enterpriseWithDisplayName = enterpriseList.Enterprises.SingleOrDefault(x => x.Name == enterprise.Name);
                if (enterpriseWithDisplayName != null)
                {
                    return enterpriseWithDisplayName.DisplayName;
                }

                pageToken = enterpriseList.NextPageToken;
            } while (!string.IsNullOrWhiteSpace(pageToken));
            return null;
        }

        /// <summary>
        /// This method and the query methods below it only create the matching DAO on the caller's
        /// transaction and delegate. Several pass IsEndUserInstallation so the UI models reflect
        /// the installation type.
        /// </summary>
        public IList<AndroidEnterpriseModel> GetAvailableEnterprises(DaoTransaction daoTransaction)
        {
            var daoAndroidEnterprise = _daoAndroidFactory.CreateDaoAndroidEnterprise(daoTransaction);
            return daoAndroidEnterprise.GetAllEnabledAndReadyForUi(IsEndUserInstallation);
        }

        public IList<GroupManual> GetUsedGroups(DaoTransaction daoTransaction)
        {
            var daoAndroidEnterprise = _daoAndroidFactory.CreateDaoAndroidEnterprise(daoTransaction);
            return daoAndroidEnterprise.GetEnterpriseGroups();
        }

        public PagedModel<AndroidEnterpriseModel> GetEnterprises(DaoTransaction daoTransaction, GridQuery gridQuery)
        {
            var daoAndroidEnterprise = _daoAndroidFactory.CreateDaoAndroidEnterprise(daoTransaction);
            return daoAndroidEnterprise.GetAllForUi(gridQuery, IsEndUserInstallation);
        }

        public IList<AndroidEnterpriseModel> GetEnterprises(DaoTransaction daoTransaction, UserPoco user)
        {
            var daoAndroidEnterprise = _daoAndroidFactory.CreateDaoAndroidEnterprise(daoTransaction);
            return daoAndroidEnterprise.GetAllForUi(user, IsEndUserInstallation);
        }

        public IList<EnterpriseAvailabilityModel> GetEnterprisesAvailability(DaoTransaction daoTransaction)
        {
            var daoAndroidEnterprise = _daoAndroidFactory.CreateDaoAndroidEnterprise(daoTransaction);
            return daoAndroidEnterprise.GetEnterprisesAvailability();
        }

        public PagedModel<AndroidPolicyModel> GetPolicies(DaoTransaction daoTransaction, AndroidEnterprisePoco androidEnterprisePoco, GridQuery gridQuery, string defaultPolicyName, string currentPolicyName = null, string nextPolicyName = null)
        {
            var daoAndroidPolicy = _daoAndroidFactory.CreateDaoAndroidPolicy(daoTransaction);
            return daoAndroidPolicy.GetAllForUi(androidEnterprisePoco, gridQuery, defaultPolicyName, currentPolicyName, nextPolicyName);
        }

        public AndroidPolicyPoco GetPolicy(DaoTransaction daoTransaction, int policyId)
        {
            var daoAndroidPolicy = _daoAndroidFactory.CreateDaoAndroidPolicy(daoTransaction);
            return daoAndroidPolicy.Get(policyId);
        }

        public PagedModel<AndroidEnrollmentTokenModel> GetEnrollmentTokens(DaoTransaction daoTransaction, AndroidEnterprisePoco androidEnterprisePoco, GridQuery gridQuery, string defaultPolicyName)
        {
            var daoAndroidEnrollmentToken = _daoAndroidFactory.CreateDaoAndroidEnrollmentToken(daoTransaction);
            return daoAndroidEnrollmentToken.GetAllForUi(androidEnterprisePoco, gridQuery, defaultPolicyName);
        }

        public AndroidEnterprisePoco GetEnterprise(DaoTransaction daoTransaction, GroupManual groupManual)
        {
            var daoAndroidEnterprise = _daoAndroidFactory.CreateDaoAndroidEnterprise(daoTransaction);
            return daoAndroidEnterprise.Get(groupManual);
        }

        /// <summary>
        /// Resolves an enterprise by its GUID and throws ObjectNotFoundException instead of
        /// returning null; CreatePolicy, GenerateEnterpriseUpgradeUrl and GetPolicies depend on
        /// that.
        /// </summary>
        public AndroidEnterprisePoco GetEnterprise(DaoTransaction daoTransaction, Guid enterpriseId)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            var daoAndroidEnterprise = _daoAndroidFactory.CreateDaoAndroidEnterprise(daoTransaction);
            var androidEnterprisePoco = daoAndroidEnterprise.Get(enterpriseId);
            if (androidEnterprisePoco == null)
            {
                throw new ObjectNotFoundException(enterpriseId, typeof(AndroidEnterprisePoco));
            }
            return androidEnterprisePoco;
        }

        /// <summary>
        /// Builds the UI model by merging the local record with the live enterprise from the API.
        /// When the API no longer has the enterprise, the record is marked Deleted and committed,
        /// and a localized exception is thrown.
        /// </summary>
        public AndroidEnterpriseModel GetEnterpriseForUi(DaoTransaction daoTransaction, Guid enterpriseId, bool includeContactInfo = false)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            var daoAndroidEnterprise = _daoAndroidFactory.CreateDaoAndroidEnterprise(daoTransaction);
            var androidEnterprisePoco = daoAndroidEnterprise.Get(enterpriseId);
            if (androidEnterprisePoco == null)
            {
                throw new ObjectNotFoundException(enterpriseId, typeof(AndroidEnterprisePoco));
            }

            var enterprisesConnector = _connectorFactory.CreateForEnterprises();
            var enterprise = enterprisesConnector.Get(androidEnterprisePoco.Name);
            if (enterprise == null)
            {
                // The read-only flag is switched off so the Deleted status can be written and
                // committed before the exception is thrown.
                daoTransaction.IsReadOnly = false;
                androidEnterprisePoco.Status = EnterpriseStatus.Deleted;
                daoAndroidEnterprise.Update(androidEnterprisePoco);
                daoTransaction.TransactionCommitted += () => _asyncEngine.RefreshAndroid(true);
                daoTransaction.Commit();
                throw new LocalizedException("AndroidDevicesManagement_EnterpriseDeleted", AndroidUtils.GetFriendlyName(androidEnterprisePoco));
            }

            var group = androidEnterprisePoco.Group;
            // The API type is preferred; Unspecified falls back to the stored type.
            var enterpriseType = enterprise.EnterpriseType != gapi.models.enterprises.EnterpriseType.Unspecified
                ? (Dao.Pocos.EnterpriseType)enterprise.EnterpriseType
                : androidEnterprisePoco.Type;
            // The display name falls back to the local value when the API's is blank.
            // AllowGroupChange is true for any installation that is not end-user, or for an
            // end-user one whose group is set and is not the root.
            var androidEnterpriseModel = new AndroidEnterpriseModel
            {
                Id = androidEnterprisePoco.Id,
                Identifier = androidEnterprisePoco.Identifier,
                Name = androidEnterprisePoco.Name,
                DisplayName = string.IsNullOrWhiteSpace(enterprise.DisplayName)
                    ? androidEnterprisePoco.DisplayName
                    : enterprise.DisplayName,
                GroupId = group?.Id,
                GroupName = group != null ? (group.IsRootGroup ? Localization.Instance["GroupsController_all_devices"] : group.Name) : null,
                CreationDate = androidEnterprisePoco.CreationDate,
                AllowGroupChange = !IsEndUserInstallation || group != null && !group.IsRootGroup,
                Enabled = androidEnterprisePoco.Enabled,
                Origin = androidEnterprisePoco.Origin,
                Status = androidEnterprisePoco.Status,
                Type = enterpriseType
            };

            // Contact information is only filled for managed Google Play Accounts enterprises that
            // report it; for other types it stays unset even when requested.
            if (includeContactInfo)
            {
                var apiContactInfo = enterprise.ContactInfo;
                if (apiContactInfo != null && enterprise.EnterpriseType == EnterpriseType.ManagedGooglePlayAccountsEnterprise)
                {
                    androidEnterpriseModel.AndroidContactInfo = new AndroidContactInfoModel
                    {
                        ContactEmail = apiContactInfo.Email,
                        DataProtectionOfficerName = apiContactInfo.DataProtectionOfficerName,
                        DataProtectionOfficerEmail = apiContactInfo.DataProtectionOfficerEmail,
                        DataProtectionOfficerPhone = apiContactInfo.DataProtectionOfficerPhone,
                        EuRepresentativeName = apiContactInfo.EuRepresentativeName,
                        EuRepresentativeEmail = apiContactInfo.EuRepresentativeEmail,
                        EuRepresentativePhone = apiContactInfo.EuRepresentativePhone
                    };
                }
            }

            return androidEnterpriseModel;
        }

        /// <summary>
        /// Deletes the Pub/Sub topic and subscription first, then the enterprise in the API. Only
        /// when the API delete returns true are the local devices, tokens, policies and enterprise
        /// removed and committed; otherwise the method returns without committing.
        /// </summary>
        public void DeleteEnterprise(DaoTransaction daoTransaction, Guid enterpriseId)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            var daoAndroidEnterprise = _daoAndroidFactory.CreateDaoAndroidEnterprise(daoTransaction);
            var androidEnterprisePoco = daoAndroidEnterprise.Get(enterpriseId);
            if (androidEnterprisePoco == null)
            {
                throw new ObjectNotFoundException(enterpriseId, typeof(AndroidEnterprisePoco));
            }

            DeleteTopicAndSubscription(androidEnterprisePoco);
            var enterpriseConnector = _connectorFactory.CreateForEnterprises();
            if (!enterpriseConnector.Delete(androidEnterprisePoco.Name))
            {
                return;
            }

            DeleteEnterprises(daoTransaction, daoAndroidEnterprise, androidEnterprisePoco);
            daoTransaction.TransactionCommitted += () => _asyncEngine.RefreshAndroid(true);
            daoTransaction.Commit();
        }

        /// <summary>
        /// Deletes the subscription and then the topic, but only when the subscription pushes to
        /// this manager. A subscription owned by another manager, or one that failed to delete,
        /// stops the method before the topic is touched. A missing subscription still lets the
        /// topic be deleted.
        /// </summary>
        private void DeleteTopicAndSubscription(AndroidEnterprisePoco androidEnterprisePoco)
        {
            if (androidEnterprisePoco == null)
            {
                throw new ArgumentNullException("androidEnterprisePoco");
            }

            Topic topic = null;
            if (!string.IsNullOrWhiteSpace(androidEnterprisePoco.PubSubTopic))
            {
                topic = GetTopic(androidEnterprisePoco);
            }

            if (topic == null)
            {
                _logger.Info("The topic related to the enterprise '" + androidEnterprisePoco.Name + "' was not found, no topic or subscription to delete");
                return;
            }

            var subscription = GetSubscription(androidEnterprisePoco, topic);
            if (subscription != null)
            {
                // Another manager instance's push endpoint means the topic is shared with it, so
                // nothing is deleted.
                if (subscription.PushConfig.PushEndpoint != _pushEndPoint)
                {
                    _logger.Warn("The subscription for the topic '" + topic.Name + "' related to the enterprise '" + androidEnterprisePoco.Name + "' is not related to the current manager, no topic or subscription to delete");
                    return;
                }

                var subscriptionsConnector = _connectorFactory.CreateForSubscriptions();
                if (subscriptionsConnector.Delete(subscription.Name))
                {
                    _logger.Info("The subscription '" + subscription.Name + "' has been successfully deleted");
                }
                else
                {
                    // The topic is kept when its subscription could not be deleted.
                    _logger.Error("The subscription '" + subscription.Name + "' could not be deleted");
                    return;
                }
            }
            else
            {
                _logger.Info("The subscription for the topic '" + topic.Name + "' related to the enterprise '" + androidEnterprisePoco.Name + "' was not found, no subscription to delete");
            }

            var topicsConnector = _connectorFactory.CreateForTopics();
            // PubSubTopic is cleared on the in-memory record only after a successful topic delete;
            // it is persisted only if the caller's transaction saves the record.
            if (topicsConnector.Delete(topic.Name))
            {
                androidEnterprisePoco.PubSubTopic = null;
                _logger.Info("The topic '" + topic.Name + "' has been successfully deleted");
            }
            else
            {
                _logger.Error("The topic '" + topic.Name + "' could not be deleted");
            }
        }

        /// <summary>
        /// Sets the record to disabled and Ignored and commits. No remote call is made; the next
        /// LoadEnterprise keeps a disabled enterprise in Ignored.
        /// </summary>
        public void DisableEnterprise(DaoTransaction daoTransaction, Guid enterpriseId)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            var daoAndroidEnterprise = _daoAndroidFactory.CreateDaoAndroidEnterprise(daoTransaction);
            var androidEnterprisePoco = daoAndroidEnterprise.Get(enterpriseId);
            if (androidEnterprisePoco == null)
            {
                throw new ObjectNotFoundException(enterpriseId, typeof(AndroidEnterprisePoco));
            }

            androidEnterprisePoco.Enabled = false;
            androidEnterprisePoco.Status = EnterpriseStatus.Ignored;
            daoTransaction.TransactionCommitted += () => _asyncEngine.RefreshAndroid(true);
            daoTransaction.Commit();
        }

        /// <summary>
        /// Marks the enterprise enabled and Checking, commits, and then starts a processing task
        /// that sets the final status.
        /// </summary>
        public void EnableEnterprise(DaoTransaction daoTransaction, Guid enterpriseId)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            var daoAndroidEnterprise = _daoAndroidFactory.CreateDaoAndroidEnterprise(daoTransaction);
            var androidEnterprisePoco = daoAndroidEnterprise.Get(enterpriseId);
            if (androidEnterprisePoco == null)
            {
                throw new ObjectNotFoundException(enterpriseId, typeof(AndroidEnterprisePoco));
            }

            // The status will be replaced in final state when the enterprise will be processed.
            androidEnterprisePoco.Enabled = true;
            androidEnterprisePoco.Status = EnterpriseStatus.Checking;
            daoTransaction.TransactionCommitted += () =>
            {
                _asyncEngine.RefreshAndroid(false);
                StartTaskForProcessingEnterprise(androidEnterprisePoco.Name);
            };
            daoTransaction.Commit();
        }

        /// <summary>
        /// Creates the token remotely first, then checks that the API kept our policy, saves the
        /// local row and commits. The duration is in seconds, so 3600 becomes a one-hour TimeSpan,
        /// and null leaves the API default.
        /// </summary>
        public AndroidEnrollmentTokenModel CreateEnrollmentToken(DaoTransaction daoTransaction, int policyId, bool allowPersonalUsage = true, bool oneTimeOnly = false, long? duration = null)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            var daoAndroidPolicy = _daoAndroidFactory.CreateDaoAndroidPolicy(daoTransaction);
            var androidPolicy = daoAndroidPolicy.Get(policyId);
            if (androidPolicy == null)
            {
                throw new ObjectNotFoundException(policyId, typeof(AndroidPolicyPoco));
            }

            var androidEnterprisePoco = androidPolicy.AndroidEnterprise;
            var connector = _connectorFactory.CreateForEnrollmentTokens();
            var enrollmentToken = new EnrollmentToken
            {
                AllowPersonalUsage = allowPersonalUsage ? AllowPersonalUsage.Allowed : AllowPersonalUsage.Disallowed,
                PolicyName = androidPolicy.Name,
                OneTimeOnly = oneTimeOnly,
                Duration = duration.HasValue ? new TimeSpan?(TimeSpan.FromSeconds(duration.Value)) : null
            };
            // The returned token replaces the request, so its name, value and expiration come from
            // the API.
            enrollmentToken = connector.Create(androidEnterprisePoco.Name, enrollmentToken);

            // If the caller rolls the transaction back, for example after one of the checks below
            // throws, this handler deletes the remote token so that it does not remain without a
            // local row.
            daoTransaction.TransactionRollbacked += () => connector.Delete(enrollmentToken.Name);
            daoTransaction.TransactionCommitted += () => _logger.Info("A new enrollment token has been created '" + enrollmentToken.Name + "'");

            // The token must refer to exactly the policy that was sent; a blank or different
            // policy name throws before anything is saved locally.
            if (string.IsNullOrWhiteSpace(enrollmentToken.PolicyName))
            {
                throw new AndroidDevicesManagementException("No policy defined in enrollment token");
            }

            if (enrollmentToken.PolicyName != androidPolicy.Name)
            {
                throw new AndroidDevicesManagementException("The policy in enrollment token does not match with the policy sent");
            }

            var daoAndroidEnrollmentToken = _daoAndroidFactory.CreateDaoAndroidEnrollmentToken(daoTransaction);
            var androidEnrollmentTokenPoco = new AndroidEnrollmentTokenPoco
            {
                Name = enrollmentToken.Name,
                AndroidEnterprise = androidEnterprisePoco,
                CreationDate = DateTime.UtcNow,
                ExpirationDate = enrollmentToken.ExpirationDate,
                OneTimeOnly = enrollmentToken.OneTimeOnly,
                AndroidPolicy = androidPolicy,
                RawEnrollmentToken = enrollmentToken
            };
            // Maps the API tri-state onto a nullable bool: Allowed gives true, Disallowed gives
            // false, and any other value gives null.
            switch (enrollmentToken.AllowPersonalUsage)
            {
                case AllowPersonalUsage.Allowed:
                    androidEnrollmentTokenPoco.AllowPersonalUsage = true;
                    break;
                case AllowPersonalUsage.Disallowed:
                    androidEnrollmentTokenPoco.AllowPersonalUsage = false;
                    break;
                default:
                    androidEnrollmentTokenPoco.AllowPersonalUsage = null;
                    break;
            }
            daoAndroidEnrollmentToken.Save(androidEnrollmentTokenPoco);
            daoTransaction.TransactionCommitted += () =>
            {
                _logger.Info("The enrollment token '" + enrollmentToken.Name + "' has been created in project " + _project.Identifier);
                _asyncEngine.RefreshAndroid(false);
            };
            daoTransaction.Commit();
            // Runs after the commit above on the same transaction object.
            return daoAndroidEnrollmentToken.GetForUi(androidPolicy, enrollmentToken.Name);
        }

        /// <summary>
        /// Removes each enterprise in a fixed order: devices (with their operations and agent
        /// links), enrollment tokens, policies, and finally the enterprise row, so dependent rows
        /// go before the rows they point to. Only local data is touched.
        /// </summary>
        private void DeleteEnterprises(DaoTransaction daoTransaction, DaoAndroidEnterprise daoAndroidEnterprise, params AndroidEnterprisePoco[] enterprises)
        {
            var daoAndroidDevice = _daoAndroidFactory.CreateDaoAndroidDevice(daoTransaction);
            var daoAndroidPolicy = _daoAndroidFactory.CreateDaoAndroidPolicy(daoTransaction);
            var daoAndroidEnrollmentToken = _daoAndroidFactory.CreateDaoAndroidEnrollmentToken(daoTransaction);
            foreach (var enterprisePoco in enterprises)
            {
                DeleteDevices(daoTransaction, daoAndroidDevice, enterprisePoco.Devices);
                DeleteEnrollmentTokens(daoTransaction, daoAndroidEnrollmentToken, enterprisePoco.EnrollmentTokens);
                DeletePolicies(daoTransaction, daoAndroidPolicy, enterprisePoco.Policies);
                daoAndroidEnterprise.Delete(enterprisePoco);
                daoTransaction.TransactionRollbacked += () => _logger.Error("Enterprise not deleted => " + AndroidUtils.GetFriendlyName(enterprisePoco));
                daoTransaction.TransactionCommitted += () => _logger.Info("Deleted enterprise => " + AndroidUtils.GetFriendlyName(enterprisePoco));
            }
        }

        /// <summary>
        /// Does nothing for an empty collection. Otherwise it deletes all operations of every
        /// device first, then for each device its agent link and the device row. The agent itself
        /// is kept but marked Removed.
        /// </summary>
        private void DeleteDevices(DaoTransaction daoTransaction, DaoAndroidDevice daoAndroidDevice, ICollection<AndroidDevicePoco> devices)
        {
            if (devices.Count == 0)
            {
                return;
            }

            var daoAgent = _daoAndroidFactory.CreateDaoAgent(daoTransaction);
            var daoAndroidDeviceAgent = _daoAndroidFactory.CreateDaoAndroidDeviceAgent(daoTransaction);
            var daoAndroidOperation = _daoAndroidFactory.CreateDaoAndroidOperation(daoTransaction);
            // The first pass removes every operation for all devices before any device row is
            // deleted.
            foreach (var androidDevicePoco in devices)
            {
                var operations = daoAndroidOperation.GetAll(androidDevicePoco);
                if (operations.Count > 0)
                {
                    foreach (var operation in operations)
                    {
                        daoAndroidOperation.Delete(operation);
                    }
                }
            }

            foreach (var devicePoco in devices)
            {
                var androidDeviceAgent = daoAndroidDeviceAgent.Get(devicePoco);
                if (androidDeviceAgent != null)
                {
                    daoAndroidDeviceAgent.Delete(androidDeviceAgent);
                    var agent = androidDeviceAgent.Agent;
                    // The agent row stays and is flagged Removed, so history tied to the agent
                    // remains while the Android link is gone.
                    agent.Removed = true;
                    daoAgent.Update(agent);
                }

                daoAndroidDevice.Delete(devicePoco);
                daoTransaction.TransactionCommitted += () => _logger.Info("Deleted device => " + devicePoco.Name);
            }
        }

        /// <summary>
        /// Deletes local token rows only; remote deletion is done by the callers beforehand.
        /// </summary>
        private void DeleteEnrollmentTokens(DaoTransaction daoTransaction, DaoAndroidEnrollmentToken daoAndroidEnrollmentToken, ICollection<AndroidEnrollmentTokenPoco> enrollmentTokens)
        {
            foreach (var enrollmentTokenPoco in enrollmentTokens)
            {
                daoAndroidEnrollmentToken.Delete(enrollmentTokenPoco);
                daoTransaction.TransactionCommitted += () => _logger.Info("Deleted enrollment token => " + enrollmentTokenPoco.Name);
            }
        }

        /// <summary>
        /// Deletes local policy rows only; DeletePolicy deletes the remote policy first.
        /// </summary>
        private void DeletePolicies(DaoTransaction daoTransaction, DaoAndroidPolicy daoAndroidPolicy, ICollection<AndroidPolicyPoco> policies)
        {
            foreach (var policyPoco in policies)
            {
                daoAndroidPolicy.Delete(policyPoco);
                daoTransaction.TransactionCommitted += () => _logger.Info("Deleted policy => " + policyPoco.Name);
            }
        }

        /// <summary>
        /// Only a managed Google Play Accounts enterprise can be upgraded; any other stored type
        /// throws before the API call. A null response or a blank URL is turned into an exception,
        /// so the caller always gets a usable URL.
        /// </summary>
        public string GenerateEnterpriseUpgradeUrl(DaoTransaction daoTransaction, Guid enterpriseId)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            if (enterpriseId == Guid.Empty)
            {
                throw new ArgumentNullException("enterpriseId");
            }

            var androidEnterprisePoco = GetEnterprise(daoTransaction, enterpriseId);
            if (androidEnterprisePoco.Type != Dao.Pocos.EnterpriseType.GooglePlayAccountsEnterprise)
            {
                throw new AndroidDevicesManagementException("Enterprise '" + androidEnterprisePoco.Name + "' cannot be upgraded because it is not a managed Google Play Accounts enterprise.");
            }

            var enterprisesConnector = _connectorFactory.CreateForEnterprises();
            var response = enterprisesConnector.GenerateEnterpriseUpgradeUrl(androidEnterprisePoco.Name);
            if (response == null || string.IsNullOrWhiteSpace(response.Url))
            {
                throw new AndroidDevicesManagementException("Unable to generate an enterprise upgrade URL for '" + androidEnterprisePoco.Name + "'.");
            }

            return response.Url;
        }

        /// <summary>
        /// Acts only on upgrade events with Succeeded state for an enterprise known locally. It
        /// sets the type to GoogleDomainEnterprise, refreshes display name and topic from the API,
        /// and updates the record only when something changed. The caller commits.
        /// </summary>
        public void ProcessEnterpriseUpgradeEvent(DaoTransaction daoTransaction, EnterpriseUpgradeEvent enterpriseUpgradeEvent)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            if (enterpriseUpgradeEvent == null)
            {
                throw new ArgumentNullException("enterpriseUpgradeEvent");
            }

            if (string.IsNullOrWhiteSpace(enterpriseUpgradeEvent.Enterprise))
            {
                throw new ArgumentException("Enterprise name is required in enterprise upgrade event.", "enterpriseUpgradeEvent");
            }

            if (enterpriseUpgradeEvent.UpgradeState != EnterpriseUpgradeState.Succeeded)
            {
                _logger.Warn(string.Format("Ignore enterprise upgrade event for '{0}' with state '{1}'.",
                    enterpriseUpgradeEvent.Enterprise, enterpriseUpgradeEvent.UpgradeState));
                return;
            }

            var daoAndroidEnterprise = _daoAndroidFactory.CreateDaoAndroidEnterprise(daoTransaction);
            var androidEnterprisePoco = daoAndroidEnterprise.Get(enterpriseUpgradeEvent.Enterprise);
            if (androidEnterprisePoco == null)
            {
                _logger.Warn("Unable to find enterprise '" + enterpriseUpgradeEvent.Enterprise + "' in database during upgrade event processing.");
                return;
            }

            var hasChanges = false;
            // The type is changed at once because a successful upgrade means the enterprise is now
            // a domain enterprise, even before the API data below is read.
            if (androidEnterprisePoco.Type != Dao.Pocos.EnterpriseType.GoogleDomainEnterprise)
            {
                androidEnterprisePoco.Type = Dao.Pocos.EnterpriseType.GoogleDomainEnterprise;
                hasChanges = true;
            }

            // Ensure that we have the latest enterprise metadata from Google for DisplayName/PubSub.
            var enterprisesConnector = _connectorFactory.CreateForEnterprises();
            var enterprise = enterprisesConnector.Get(androidEnterprisePoco.Name);
            // |= keeps any earlier change, so hasChanges ends true if either step changed
            // something.
            hasChanges |= UpdateEnterpriseFromGoogleData(androidEnterprisePoco, enterprise);

            if (!hasChanges)
            {
                return;
            }

            daoAndroidEnterprise.Update(androidEnterprisePoco);
            daoTransaction.TransactionCommitted += () => _asyncEngine.RefreshAndroid(true);
            _logger.Info("Enterprise '" + androidEnterprisePoco.Name + "' has been updated after enterprise upgrade event.");
        }

        /// <summary>
        /// Copies a non-blank display name and topic from the API when they differ, and forces the
        /// domain type for ManagedGoogleDomain. It returns false for a null enterprise or when
        /// nothing changed.
        /// </summary>
        private static bool UpdateEnterpriseFromGoogleData(AndroidEnterprisePoco androidEnterprisePoco, Enterprise enterprise)
        {
            if (enterprise == null)
            {
                return false;
            }

            var hasChanges = false;
            if (!string.IsNullOrWhiteSpace(enterprise.DisplayName) && androidEnterprisePoco.DisplayName != enterprise.DisplayName)
            {
                androidEnterprisePoco.DisplayName = enterprise.DisplayName;
                hasChanges = true;
            }

            if (!string.IsNullOrWhiteSpace(enterprise.Topic) && androidEnterprisePoco.PubSubTopic != enterprise.Topic)
            {
                androidEnterprisePoco.PubSubTopic = enterprise.Topic;
                hasChanges = true;
            }

            if (enterprise.EnterpriseType == EnterpriseType.ManagedGoogleDomain &&
                androidEnterprisePoco.Type != Dao.Pocos.EnterpriseType.GoogleDomainEnterprise)
            {
                androidEnterprisePoco.Type = Dao.Pocos.EnterpriseType.GoogleDomainEnterprise;
                hasChanges = true;
            }

            return hasChanges;
        }

        /// <summary>
        /// Hands the message to the notification queue under its lock. The queue exists only after
        /// Start has run with the feature enabled.
        /// </summary>
        public void ProcessNotification(DaoTransaction daoTransaction, string subscription, PubSubMessage message)
        {
            lock (_notificationQueueLocker)
            {
                _notificationQueue.AddToQueue(daoTransaction, subscription, message);
            }
        }

        /// <summary>
        /// Runs on a background task started by ProcessDevice and deletes the older device entry
        /// from the API. Failures are only logged, so they never reach the notification processing
        /// that started it.
        /// </summary>
        private void RemoveObsoleteDevice(string deviceName, string newDeviceName)
        {
            Utils.SetThreadName("Remove obsolete device: " + deviceName);
            _logger.Info("The device is an old instance of the device '" + newDeviceName + "', remove it from AMAPI.");
            try
            {
                var devicesConnector = _connectorFactory.CreateForDevices();
                if (devicesConnector.Delete(deviceName, null, "As your device has been re-enrolled in the EMM solution, this device should not be here anymore."))
                {
                    _logger.Info("The device has been successfully removed from AMAPI");
                }
                else
                {
                    _logger.Warn("Failed to remove device from AMAPI");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error removing device from AMAPI", ex);
            }
        }

        /// <summary>
        /// True when the stored device lists the incoming name as one of its previous names, which
        /// means the incoming device is an older instance of a device already known.
        /// </summary>
        private bool IsPreviousFromAmapi(Device device, AndroidDevicePoco poco)
        {
            return poco.RawDevice?.PreviousDeviceNames?.Contains(device.Name) == true;
        }

        /// <summary>
        /// True when the incoming device lists the stored name as a previous name, which means the
        /// incoming device is a newer instance or a rename of the stored one.
        /// </summary>
        private bool IsPreviousFromDb(Device device, AndroidDevicePoco poco)
        {
            return device.PreviousDeviceNames != null && device.PreviousDeviceNames.Contains(poco.Name);
        }

        /// <summary>
        /// Matches the API device against stored devices by its name and its previous names, then
        /// either discards an outdated instance or updates or creates the local device and runs
        /// TranslateDevice for its agent records. Example: stored "A", incoming "B" with previous
        /// ["A"]; isRenamed is true, "A" is chosen, renamed to "B" and updated.
        /// </summary>
        internal void ProcessDevice(DaoTransaction daoTransaction, Device device)
        {
            var daoAndroidDevice = _daoAndroidFactory.CreateDaoAndroidDevice(daoTransaction);
            // One query returns every stored device whose name equals the incoming name or any of
            // its previous names, so several rows can match.
            IList<AndroidDevicePoco> androidDevicePocos = daoAndroidDevice.Get(device.Name, device.PreviousDeviceNames);

            var isReplaced = androidDevicePocos.Any(x => IsPreviousFromAmapi(device, x));
            var isRenamed = androidDevicePocos.Any(x => IsPreviousFromDb(device, x));

            AndroidDevicePoco androidDevicePoco = null;
            // The exact name match wins; otherwise the first row linked by either previous-name
            // relation is used.
            if (androidDevicePocos.Count > 0)
            {
                _logger.Info($"The device '{device.Name}' matches with {androidDevicePocos.Count} existing devices in database");

                // If device already exists but with a different name, it has been renamed or replaced by AMAPI.
                androidDevicePoco = androidDevicePocos.FirstOrDefault(x => x.Name == device.Name) ??
                                    androidDevicePocos.FirstOrDefault(x => IsPreviousFromDb(device, x) || IsPreviousFromAmapi(device, x));
            }
            else
            {
                _logger.Info("The device '" + device.Name + "' does not match with existing devices in database");
            }

            var isNew = false;
            // A new poco is created but saved only after the isReplaced check, so a replaced
            // device never adds a row.
            if (androidDevicePoco == null)
            {
                isNew = true;
                androidDevicePoco = new AndroidDevicePoco
                {
                    CreationDate = DateTime.UtcNow,
                    EnrollmentDate = device.EnrollmentTime
                };
                daoTransaction.TransactionCommitted += () => _logger.Info("The device '" + device.Name + "' has been successfully created");
            }

            // Example: stored "B" with previous ["A"], incoming "A". The incoming device is an old
            // instance, so "A" is deleted from the API in the background and the stored "B" is
            // left untouched.
            if (isReplaced)
            {
                Task.Run(() => RemoveObsoleteDevice(device.Name, androidDevicePoco.Name));
                return;
            }

            // Older rows the incoming device supersedes are deleted with their operations and
            // agent links; the chosen row is excluded so it can take the new name.
            if (isRenamed)
            {
                // If device has been renamed, we must delete the old instance of the device.
                var androidDevicesToDelete = androidDevicePocos.Where(x => x != androidDevicePoco && IsPreviousFromDb(device, x)).ToList();
                DeleteDevices(daoTransaction, daoAndroidDevice, androidDevicesToDelete);
            }

            // Resolved before any field is written, so a device whose policy is unknown locally
            // throws and leaves the row unchanged.
            var androidPolicyPoco = GetPolicy(daoTransaction, device);
            androidDevicePoco.Name = device.Name;
            androidDevicePoco.RawDevice = device;
            androidDevicePoco.LastUpdateDate = DateTime.UtcNow;
            androidDevicePoco.AndroidManagementType = GetManagementType(device, androidPolicyPoco);
            androidDevicePoco.RebootAvailable = GetRebootAvailable(device);
            androidDevicePoco.RelinquishOwnershipAvailable = GetRelinquishOwnershipAvailable(device);

            androidDevicePoco.LostModeAvailable = GetLostModeAvailable(device);
            // Lost mode is read from the state the API reports as applied, not from the state last
            // requested.
            androidDevicePoco.LostModeEnabled = device.AppliedState == DeviceState.Lost;

            androidDevicePoco.PolicyCompliant = device.PolicyCompliant;
            androidDevicePoco.AndroidPolicy = androidPolicyPoco;
            // The enterprise is taken from the policy, so a device always belongs to the
            // enterprise that owns its policy.
            androidDevicePoco.AndroidEnterprise = androidPolicyPoco.AndroidEnterprise;

            if (!isNew)
            {
                daoAndroidDevice.Update(androidDevicePoco);
            }
            else
            {
                daoAndroidDevice.Save(androidDevicePoco);
            }

            // Runs after Save or Update so the agent link can refer to the persisted device.
            TranslateDevice(daoTransaction, androidDevicePoco);
        }

        /// <summary>
        /// A reboot is offered only on company-owned, fully managed devices with API level 24 or
        /// higher; for example API 23 gives false.
        /// </summary>
        private bool GetRebootAvailable(Device device)
        {
            return device.Ownership == Ownership.CompanyOwned &&
                   device.ManagementMode == ManagementMode.DeviceOwner &&
                   device.ApiLevel >= 24;
        }

        /// <summary>
        /// Relinquishing ownership needs a company-owned work profile device with API level 26 or
        /// higher.
        /// </summary>
        private bool GetRelinquishOwnershipAvailable(Device device)
        {
            return device.Ownership == Ownership.CompanyOwned &&
                   device.ManagementMode == ManagementMode.ProfileOwner &&
                   device.ApiLevel >= 26;
        }

        /// <summary>
        /// Lost mode needs a company-owned device with API level 30 or higher, and a profile-owner
        /// device needs 33 or higher. For example, a profile owner at API 31 gives false, one at 33
        /// gives true, and a device owner at API 30 gives true.
        /// </summary>
        private bool GetLostModeAvailable(Device device)
        {
            // 1. https://developers.google.com/android/management/reference/rest/v1/enterprises.devices/startLostMode and https://developers.google.com/android/management/reference/rest/v1/enterprises.devices/stopLostMode
            // 2. https://developers.google.com/android/reference/com/google/android/apps/work/clouddpc/model/LostModeCapabilities
            if (device.Ownership != Ownership.CompanyOwned || device.ApiLevel < 30)
            {
                return false;
            }

            if (device.ManagementMode == ManagementMode.ProfileOwner && device.ApiLevel < 33)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Records a sent command operation under the API operation name and links it to the device
        /// and the web request GUID. ProcessOperation later finds it by that name. An operation
        /// name already stored throws.
        /// </summary>
        private void SaveOperation<T>(DaoTransaction daoTransaction, AndroidDeviceAgentPoco androidDeviceAgent, Operation operation, T command, Guid webGuid)
            where T : DeviceCommand
        {
            if (webGuid == Guid.Empty)
            {
                throw new ArgumentNullException("webGuid");
            }

            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            var daoAndroidOperation = _daoAndroidFactory.CreateDaoAndroidOperation(daoTransaction);
            var androidOperation = daoAndroidOperation.Get(operation.Name);
            if (androidOperation != null)
            {
                throw new AndroidDevicesManagementException("Operation " + operation.Name + " always exist");
            }

            androidOperation = new AndroidOperationPoco
            {
                Name = operation.Name,
                CreationDate = DateTime.UtcNow,
                LastUpdateDate = DateTime.UtcNow,
                AndroidDevice = androidDeviceAgent.AndroidDevice,
                WebGuid = webGuid,
                CommandType = command.Type
            };
            daoAndroidOperation.Save(androidOperation);
            daoTransaction.TransactionCommitted += () => _logger.Info("The operation '" + operation.Name + "' has been successfully created");
        }

        /// <summary>
        /// Handles updates for long-running command operations. Operations whose metadata is not a
        /// DeviceCommand are ignored. Known operations get LastUpdateDate refreshed; when done, a
        /// success or error response is built, CommandCompleted is raised, and the device row is
        /// updated.
        /// </summary>
        internal void ProcessOperation(DaoTransaction daoTransaction, Operation operation)
        {
            var command = operation.Metadata as DeviceCommand;
            if (command == null)
            {
                return;
            }

            var daoAndroidOperation = _daoAndroidFactory.CreateDaoAndroidOperation(daoTransaction);
            var androidOperation = daoAndroidOperation.Get(operation.Name);
            if (androidOperation == null)
            {
                throw new ObjectNotFoundException(operation.Name, typeof(AndroidOperationPoco));
            }

            // Updated on every notification, including ones for operations that are still running.
            androidOperation.LastUpdateDate = DateTime.UtcNow;
            daoAndroidOperation.Update(androidOperation);
            // Operations that are not done yet stop here; nothing is reported to the web side.
            if (!operation.Done)
            {
                return;
            }

            _logger.Info("Process " + operation.Metadata.GetType().Name + " operation");
            var daoAndroidDevice = _daoAndroidFactory.CreateDaoAndroidDevice(daoTransaction);
            var daoAndroidDeviceAgent = _daoAndroidFactory.CreateDaoAndroidDeviceAgent(daoTransaction);
            var androidDevicePoco = androidOperation.AndroidDevice;
            var androidDeviceAgent = daoAndroidDeviceAgent.Get(androidDevicePoco);
            androidDevicePoco.LastUpdateDate = DateTime.UtcNow;
            CommandResponse commandResponse = null;
            // A response means success. Otherwise only a present error status produces a response;
            // a done operation with neither gives none.
            if (operation.Response != null)
            {
                commandResponse = TranslateSucceededOperation(daoTransaction, androidDeviceAgent, androidOperation);
            }
            else
            {
                var errorStatus = operation.Error;
                if (errorStatus != null)
                {
                    var modelError = TranslateError(androidDeviceAgent, command, errorStatus);
                    commandResponse = TranslateFailedOperation(daoTransaction, androidOperation, modelError);
                }
            }

            // Only a built response raises the event. Handlers receive the transaction and the
            // agent linked to the device.
            if (commandResponse != null)
            {
                if (CommandCompleted != null)
                {
                    CommandCompleted(daoTransaction, androidDeviceAgent.Agent, commandResponse);
                }

                // An event handler may have committed or ended the transaction, so it is begun
                // again before the device update below.
                if (!daoTransaction.IsActive)
                {
                    daoTransaction.Begin();
                }
            }

            daoAndroidDevice.Update(androidDevicePoco);
        }

        /// <summary>
        /// Translate the error related to the command. The error are different from the errors at request validation.
        /// </summary>
        /// <param name="command">Command processed by the Android Management API</param>
        /// <returns>Error to translate to the user</returns>
        private IModelError TranslateClearAppsDataError(ClearAppsDataDeviceCommand command)
        {
            // Collects a localized message for each package whose clearing failed as not found,
            // protected or blocked by API level, and joins them with newlines into one ModelError
            // with message number 1. Other results add nothing, so all-success gives null.
            var clearAppsDataStatus = command.ClearAppsDataStatus;
            if (clearAppsDataStatus != null)
            {
                IList<string> translatedErrors = new List<string>();
                foreach (var apk in clearAppsDataStatus.Results)
                {
                    var clearingResult = apk.Value.ClearingResult;
                    switch (clearingResult)
                    {
                        case ClearingResult.AppNotFound:
                            // The localization key uses the decimal form of the number, so
                            // 0x60000008 becomes the key Model_1610612744.
                            var appNotFound = string.Format(Localization.Instance[string.Format("Model_{0}", 0x60000008)], apk.Key);
                            translatedErrors.Add(appNotFound);
                            break;
                        case ClearingResult.AppProtected:
                            var appProtected = string.Format(Localization.Instance[string.Format("Model_{0}", 0x60000009)], apk.Key);
                            translatedErrors.Add(appProtected);
                            break;
                        case ClearingResult.ApiLevel:
                            var apiLevel = string.Format(Localization.Instance[string.Format("Model_{0}", 0x6000000A)], apk.Key);
                            translatedErrors.Add(apiLevel);
                            break;
                    }
                }

                if (translatedErrors.Count > 0)
                {
                    // Example: two failed packages give one parameter holding two lines, one per
                    // package.
                    return new ModelError { MessageNumber = 1, MessageParams = new[] { string.Join(Environment.NewLine, translatedErrors) } };
                }
            }

            return null;
        }

        /// <summary>
        /// Translate the error related to the command. The error are different from the errors at request validation.
        /// </summary>
        /// <param name="command">Command processed by the Android Management API</param>
        /// <param name="androidDeviceAgent">Device to process</param>
        /// <returns>Error to translate to the user</returns>
        private IModelError TranslateStartLostModeError(StartLostModeDeviceCommand command, AndroidDeviceAgentPoco androidDeviceAgent)
        {
            // For an incompatible device state, the device's non-compliance details are checked
            // first for the location setting, then the policy's location mode. If neither explains
            // it, null is returned.
            if (command.ErrorCode == CommandErrorCode.DeviceStateIncompatible)
            {
                var device = androidDeviceAgent.AndroidDevice.RawDevice;
                var policy = androidDeviceAgent.AndroidDevice.AndroidPolicy.RawPolicy;
                if (device.NonComplianceDetails != null && device.NonComplianceDetails.Any(d => d.SettingName == "locationMode"))
                {
                    return new ModelError { MessageNumber = 0x60000008 }; // Known error: Lost mode cannot be started if the remote device has the Location mode disabled by the remote user
                }

                if (policy.LocationMode != LocationMode.LocationEnforced)
                {
                    return new ModelError { MessageNumber = 0x60000009 }; // Known error: The location mode of the policy must be set to 'Force device location to be on'
                }
            }
            else
            {
                var startLostModeStatus = command.StartLostModeStatus;
                if (startLostModeStatus != null)
                {
                    // Only three start results are mapped; any other result gives null.
                    switch (startLostModeStatus.Result)
                    {
                        case StartLostModeResult.ResetPasswordRecently:
                            return new ModelError { MessageNumber = 0x60000004 }; // Known error: Lost mode cannot be started within 1 minute of a device password being reset interactively by a user
                        case StartLostModeResult.UserExitLostModeRecently:
                            return new ModelError { MessageNumber = 0x60000005 }; // Known error: Lost mode cannot be started within 1 minute of the device exiting lost mode at the user's request
                        case StartLostModeResult.AlreadyInLostMode:
                            return new ModelError { MessageNumber = 0x60000006 }; // Known error: The device is already in lost mode
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Translate the error related to the command. The error are different from the errors at request validation.
        /// </summary>
        /// <param name="command">Command processed by the Android Management API</param>
        /// <returns>Error to translate to the user</returns>
        private IModelError TranslateStopLostModeError(StopLostModeDeviceCommand command)
        {
            // Only the not-in-lost-mode result is mapped; everything else gives null.
            var startLostModeStatus = command.StopLostModeStatus;
            if (startLostModeStatus != null && startLostModeStatus.Result == StopLostModeResult.NotInLostMode)
            {
                return new ModelError { MessageNumber = 0x60000007 }; // Known error: The device was not in lost mode.
            }

            return null;
        }

        /// <summary>
        /// Used in two passes. Without postProcess it maps the error codes that need no
        /// command-specific context. Unknown and DeviceStateIncompatible are mapped only with
        /// postProcess, after the command-specific translators have had their chance.
        /// </summary>
        private IModelError TranslateErrorCode(CommandErrorCode errorCode, bool postProcess = false)
        {
            switch (errorCode)
            {
                case CommandErrorCode.Unknown:
                    if (postProcess)
                    {
                        return new ModelError { MessageNumber = 0x60000011 }; // Unknown error (maybe Android restriction)
                    }

                    break;
                case CommandErrorCode.ApiLevel:
                    return new ModelError { MessageNumber = 0x60000012 }; // Device API Level: This command is not supported by the remote device
                case CommandErrorCode.ManagementMode:
                    return new ModelError { MessageNumber = 0x60000013 }; // Invalid management mode: The remote device does not have an appropriate management mode configured for the command
                case CommandErrorCode.InvalidValue:
                    return new ModelError { MessageNumber = 0x60000014 }; // Invalid value
                case CommandErrorCode.Unsupported:
                    return new ModelError { MessageNumber = 0x60000015 }; // Unsupported: This feature is not supported
                case CommandErrorCode.DeviceStateIncompatible:
                    if (postProcess)
                    {
                        return new ModelError { MessageNumber = 0x60000016 }; // The device state is not compatible with start and stop lost mode operations
                    }

                    break;
            }

            return null;
        }

        /// <summary>
        /// Translate the error related to the command. The error are different from the errors at request validation.
        /// </summary>
        /// <param name="androidDeviceAgent">Device that the error occurred on</param>
        /// <param name="command">Command processed by the Android Management API</param>
        /// <param name="errorStatus">Error returned by the Android Management API</param>
        /// <returns>Error to translate to the user</returns>
        private IModelError TranslateError(AndroidDeviceAgentPoco androidDeviceAgent, DeviceCommand command, Status errorStatus)
        {
            // The first pass catches generic codes such as ApiLevel or ManagementMode before the
            // command type is looked at.
            var error = TranslateErrorCode(command.ErrorCode);
            if (error != null)
            {
                return error;
            }

            // For these three command types the command-specific result is returned even when it
            // is null, so the second pass and the status fallback are not reached for them.
            var clearAppsDataDeviceCommand = command as ClearAppsDataDeviceCommand;
            if (clearAppsDataDeviceCommand != null)
            {
                return TranslateClearAppsDataError(clearAppsDataDeviceCommand);
            }

            var startLostModeDeviceCommand = command as StartLostModeDeviceCommand;
            if (startLostModeDeviceCommand != null)
            {
                return TranslateStartLostModeError(startLostModeDeviceCommand, androidDeviceAgent);
            }

            var stopLostModeDeviceCommand = command as StopLostModeDeviceCommand;
            if (stopLostModeDeviceCommand != null)
            {
                return TranslateStopLostModeError(stopLostModeDeviceCommand);
            }

            // Translate the remaining meta error codes we could have at this step.
            error = TranslateErrorCode(command.ErrorCode, true);
            if (error != null)
            {
                return error;
            }

            // The fallback number adds the status code to a base. For example, code 7 with a blank
            // message gives 0x60010007, and code 7 with a message gives 0x60020007 with that
            // message as its parameter.
            if (string.IsNullOrWhiteSpace(errorStatus.Message))
            {
                return new ModelError { MessageNumber = 0x60010000 + (int)errorStatus.Code };
            }

            return new ModelError { MessageNumber = 0x60020000 + (int)errorStatus.Code, MessageParams = new[] { errorStatus.Message } };
        }

        /// <summary>
        /// Builds the web response carrying the translated error, which may be null, and schedules
        /// a command list refresh after commit.
        /// </summary>
        private CommandResponse TranslateFailedOperation(DaoTransaction daoTransaction, AndroidOperationPoco operation, IModelError error)
        {
            var result = new CommandResponse
            {
                WebGuid = operation.WebGuid,
                Date = DateTime.Now,
                ResponseValue = error
            };
            daoTransaction.TransactionCommitted += () => _asyncEngine.RefreshTasksList(TaskType.COMMAND);
            return result;
        }

        /// <summary>
        /// Successful operations answer the web with the model stored with the original command,
        /// looked up by agent and web GUID, not with data from the API response.
        /// </summary>
        private CommandResponse TranslateSucceededOperation(DaoTransaction daoTransaction, AndroidDeviceAgentPoco androidDeviceAgent, AndroidOperationPoco operation)
        {
            // The command returned to web is the input parameters of the command
            var daoCommandResponse = _daoAndroidFactory.CreateDaoCommandResponse(daoTransaction);
            // Assumes a stored command response exists for this agent and GUID.
            var commandResponsePoco = daoCommandResponse.Get(androidDeviceAgent.Agent, operation.WebGuid);
            var androidModel = commandResponsePoco.Command.BinaryCommand.Model as IAndroidModel;
            var commandResponse = new CommandResponse
            {
                WebGuid = operation.WebGuid,
                Date = DateTime.Now,
                ResponseValue = androidModel
            };

            // Only the lost mode commands change local device state on success; every other
            // command type only refreshes the task list.
            switch (operation.CommandType)
            {
                case CommandType.StartLostMode:
                    androidDeviceAgent.AndroidDevice.LostModeEnabled = true;
                    daoTransaction.TransactionCommitted += () => _asyncEngine.RefreshDevicesList();
                    break;
                case CommandType.StopLostMode:
                    androidDeviceAgent.AndroidDevice.LostModeEnabled = false;
                    daoTransaction.TransactionCommitted += () => _asyncEngine.RefreshDevicesList();
                    break;
            }

            daoTransaction.TransactionCommitted += () => _asyncEngine.RefreshTasksList(TaskType.COMMAND);
            return commandResponse;
        }

        /// <summary>
        /// Maps management mode and ownership to the product's management type. A profile owner
        /// with other ownership, or any other mode, gives None.
        /// </summary>
        private AndroidManagementType GetManagementType(Device device, AndroidPolicyPoco androidPolicyPoco)
        {
            switch (device.ManagementMode)
            {
                case ManagementMode.ProfileOwner:
                    switch (device.Ownership)
                    {
                        case Ownership.CompanyOwned:
                            return AndroidManagementType.CompanyOwnedWorkProfile;
                        case Ownership.PersonallyOwned:
                            return AndroidManagementType.BringYourOwnDevice;
                    }

                    break;
                case ManagementMode.DeviceOwner:
                    // A device owner whose policy contains any kiosk application counts as
                    // Dedicated; otherwise it is FullyManaged.
                    var applications = androidPolicyPoco.RawPolicy?.Applications;
                    if (applications != null && applications.Any(x => x.InstallType == InstallType.Kiosk))
                    {
                        return AndroidManagementType.Dedicated;
                    }

                    return AndroidManagementType.FullyManaged;
            }

            return AndroidManagementType.None;
        }

        /// <summary>
        /// Mirrors an Android device into the generic agent model: it gets or creates the agent and
        /// its link, refreshes the last pulse, the agent pulse and the identity, fixes the group,
        /// copies inventory fields, and schedules UI and license refreshes after commit.
        /// </summary>
        private void TranslateDevice(DaoTransaction daoTransaction, AndroidDevicePoco androidDevicePoco)
        {
            var device = androidDevicePoco.RawDevice;
            var agentIdentity = CreateAgentIdentity(device);
            var daoAgent = _daoAndroidFactory.CreateDaoAgent(daoTransaction);
            var daoLastPulse = _daoAndroidFactory.CreateDaoLastPulse(daoTransaction);
            var daoAgentPulse = _daoAndroidFactory.CreateDaoAgentPulse(daoTransaction);
            var daoAndroidDeviceAgent = _daoAndroidFactory.CreateDaoAndroidDeviceAgent(daoTransaction);
            var daoAgentIdentity = _daoAndroidFactory.CreateDaoAgentIdentity(daoTransaction);

            AgentPoco agentPoco;
            var androidDeviceAgentPoco = daoAndroidDeviceAgent.Get(androidDevicePoco);
            // A device without an agent link gets a new Android agent in Unknown enrollment state,
            // saved before the link that refers to it.
            if (androidDeviceAgentPoco == null)
            {
                agentPoco = new AgentPoco
                {
                    OperatingSystemType = OperatingSystemType.Android,
                    OSFamily = OSFamily.Android,
                    EnrollementState = EnrollementState.Unknown,
                    AgentIdentifier = Guid.NewGuid(),
                    MachineName = agentIdentity.Hostname,
                    CreateDate = DateTime.Now
                };
                daoAgent.Save(agentPoco);
                androidDeviceAgentPoco = new AndroidDeviceAgentPoco(androidDevicePoco, agentPoco);
                daoAndroidDeviceAgent.Save(androidDeviceAgentPoco);
                daoTransaction.TransactionCommitted += () => _logger.Info("The agent related to the device '" + androidDevicePoco.Name + "' has been successfully created");
                // Auto-enrolment happens only when the enroll_auto setting parses as true and the
                // license manager reports at least one available seat. A missing or non-boolean
                // value leaves the agent unenrolled.
                var autoEnroll = _daoAndroidFactory.CreateDaoManagerConfiguration(daoTransaction).RetrieveConfig("enroll_auto");
                bool result;
                if (!string.IsNullOrWhiteSpace(autoEnroll) && bool.TryParse(autoEnroll, out result) && result &&
                    _licenseManager.GetAvailableSeatsQuantity(daoTransaction) > 0)
                {
                    EnrollDevice(daoTransaction, androidDeviceAgentPoco);
                }
            }
            else
            {
                agentPoco = androidDeviceAgentPoco.Agent;
            }

            // The last pulse is set to now on every sync, and a new row starts offline.
            var lastPulse = daoLastPulse.Get(agentPoco);
            if (lastPulse == null)
            {
                lastPulse = new LastPulsePoco(agentPoco) { IsOnline = false, LastPulse = DateTime.Now };
                daoLastPulse.Save(lastPulse);
            }
            else
            {
                lastPulse.LastPulse = DateTime.Now;
                daoLastPulse.Update(lastPulse);
            }

            // The agent pulse row is created once and points at the last pulse row; it is not
            // updated later.
            var agentPulse = daoAgentPulse.Get(agentPoco);
            if (agentPulse == null)
            {
                agentPulse = new AgentPulsePoco { Agent = agentPoco, PulseInfo = lastPulse };
                daoAgentPulse.Save(agentPulse);
            }

            // The identity is keyed by the agent's identifier, so it must be set before the lookup
            // and before a new identity is built from it.
            agentIdentity.AgentIdentifier = agentPoco.AgentIdentifier;
            var agentIdentityPoco = daoAgentIdentity.Get(agentPoco.AgentIdentifier);
            if (agentIdentityPoco == null)
            {
                agentIdentityPoco = new AgentIdentityPoco(agentIdentity)
                {
                    FirstViewDateTime = DateTime.UtcNow,
                    LastViewDateTime = DateTime.UtcNow
                };
                daoAgentIdentity.Save(agentIdentityPoco);
            }
            else
            {
                // A change of operating system string is only logged; UpdateWith then copies the
                // new values.
                if (agentIdentityPoco.Computer.OperatingSystem != agentIdentity.Computer.OperatingSystem)
                {
                    _logger.Info("The operating system of the device '" + androidDevicePoco.Name + "' has changed from '" + agentIdentityPoco.Computer.OperatingSystem + "' to '" + agentIdentity.Computer.OperatingSystem + "'");
                }

                agentIdentityPoco.UpdateWith(agentIdentity);
                agentIdentityPoco.LastViewDateTime = DateTime.UtcNow;
                daoAgentIdentity.Update(agentIdentityPoco);
            }

            // The group is changed when the agent has none or its group is outside the enterprise
            // group as GroupIsParentOf decides. End-user installations never assign the root group
            // here, so such an agent keeps its current group.
            if (agentPoco.Group == null || !androidDevicePoco.AndroidEnterprise.Group.GroupIsParentOf(agentPoco.Group))
            {
                // If the administrator is a site manager, it will not be able to access devices it does not manage.
                if (_installationType != InstallationType.EndUser)
                {
                    agentPoco.Group = androidDevicePoco.AndroidEnterprise.Group;
                }
                else
                {
                    var root = _daoAndroidFactory.CreateDaoGroupManual(daoTransaction).GetRootGroup();
                    if (androidDevicePoco.AndroidEnterprise.Group != root)
                    {
                        agentPoco.Group = androidDevicePoco.AndroidEnterprise.Group;
                    }
                }
            }

            // Runs after the group decision so related group data follows the agent's current
            // group.
            Miletia.Manager.Common.Domain.Groups.GroupsUtils.UpdateGroups(agentPoco);
            agentPoco.LastPulse = DateTime.Now;
            // ProductName is built as manufacturer, a dash, then model; missing hardware info
            // leaves both parts empty or null.
            agentPoco.ProductName = agentIdentityPoco.Computer.Manufacturer + " - " + agentIdentityPoco.Computer.Model;
            agentPoco.Inventory.Computer.Manufacturer = agentIdentityPoco.Computer.Manufacturer;
            agentPoco.Inventory.Computer.Model = agentIdentityPoco.Computer.Model;
            agentPoco.Inventory.Bios.Version = agentIdentityPoco.Bios;
            agentPoco.Inventory.OperatingSystem.OsName = agentIdentityPoco.Computer.OperatingSystem;
            agentPoco.MacAddress = agentIdentityPoco.MacAddress;
            var hardwareInfo = device.HardwareInfo;
            if (hardwareInfo != null)
            {
                // The serial number is stored in upper case.
                agentPoco.Inventory.Computer.Serial = hardwareInfo.SerialNumber.ToUpper();
            }

            var memoryInfo = device.MemoryInfo;
            if (memoryInfo != null)
            {
                agentPoco.Inventory.Computer.TotalPhysicalMemory = memoryInfo.TotalRam;
            }

            var softwareInfo = device.SoftwareInfo;
            if (softwareInfo != null)
            {
                agentPoco.Inventory.OperatingSystem.BuildNumber = softwareInfo.AndroidBuildNumber;
            }

            agentPoco.LastInventory = DateTime.Now;
            daoAgent.Update(agentPoco);
            // These refreshes run once per synced device, after commit.
            daoTransaction.TransactionCommitted += () =>
            {
                _asyncEngine.RefreshGroups();
                _asyncEngine.RefreshDevicesList();
                _asyncEngine.RefreshDevicesOverview();
                _asyncEngine.UpdateLicenses();
            };
        }

        /// <summary>
        /// Builds an identity from the device id and its hardware, software and network info. An id
        /// of up to 16 hex digits also gives a SecurityIdentifier. The hostname is always the id in
        /// upper case.
        /// </summary>
        private AgentIdentity CreateAgentIdentity(Device device)
        {
            var agentIdentity = new AgentIdentity(AgentType.ANDROID);
            var deviceId = device.Name.ExtractDeviceId();
            // Only ids of at most 16 hex characters fit, because each character becomes one byte
            // of the 16-byte GUID.
            if (Regex.IsMatch(deviceId, @"^[0-9a-fA-F]{0,16}$"))
            {
                var idBytes = Encoding.UTF8.GetBytes(deviceId);
                // The UTF-8 bytes of the characters themselves are used, not a hex decoding. They
                // are padded in front with zero bytes; for example, a 4-character id gives 12 zero
                // bytes followed by its 4 character bytes.
                var fullIdBytes = new byte[16 - idBytes.Length].Concat(idBytes).ToArray();
                agentIdentity.SecurityIdentifier = new Guid(fullIdBytes);
            }

            agentIdentity.Hostname = deviceId.ToUpper();
            var hardwareInfo = device.HardwareInfo;
            if (hardwareInfo != null)
            {
                agentIdentity.Bios = hardwareInfo.DeviceBasebandVersion;
                agentIdentity.Computer.Manufacturer = hardwareInfo.Manufacturer;
                agentIdentity.Computer.Model = hardwareInfo.Model;
            }

            var softwareInfo = device.SoftwareInfo;
            if (softwareInfo != null)
            {
                agentIdentity.Computer.OperatingSystem = "Android " + softwareInfo.AndroidVersion;
            }

            var networkInfo = device.NetworkInfo;
            // The MAC address is set only when Wi-Fi info is present, and is stored in upper case.
            if (networkInfo != null && !string.IsNullOrWhiteSpace(networkInfo.WifiMacAddress))
            {
                agentIdentity.MacAddress = networkInfo.WifiMacAddress.ToUpper();
            }

            return agentIdentity;
        }

        /// <summary>
        /// Process enrollment of an existing device that has already been linked with the Android Management API.
        /// </summary>
        /// <param name="daoTransaction">Transaction to use</param>
        /// <param name="agentPoco">Agent related to the mobile device</param>
        public void EnrollDevice(DaoTransaction daoTransaction, AgentPoco agentPoco)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            if (agentPoco == null)
            {
                throw new ArgumentNullException("agentPoco");
            }

            // The agent must have an Android device link; otherwise this throws instead of
            // enrolling an agent that has no device.
            var daoAndroidDeviceAgent = _daoAndroidFactory.CreateDaoAndroidDeviceAgent(daoTransaction);
            var androidDeviceAgent = daoAndroidDeviceAgent.Get(agentPoco);
            if (androidDeviceAgent == null)
            {
                throw new AndroidDevicesManagementException(string.Format("Unable to find the device related to the agent {0}", agentPoco.AgentIdentifier));
            }

            EnrollDevice(daoTransaction, androidDeviceAgent);
        }

        /// <summary>
        /// Process enrollment of an existing device that has already been linked with the Android Management API.
        /// </summary>
        /// <param name="daoTransaction">Transaction to use</param>
        /// <param name="androidDeviceAgentPoco">Mobile device to enroll</param>
        private void EnrollDevice(DaoTransaction daoTransaction, AndroidDeviceAgentPoco androidDeviceAgentPoco)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            if (androidDeviceAgentPoco == null)
            {
                throw new ArgumentNullException("androidDeviceAgentPoco");
            }

            // Enrolment only changes agent fields: it sets the date, Enrolled state and clears
            // Removed. Nothing is sent to the API.
            var agentPoco = androidDeviceAgentPoco.Agent;
            var device = androidDeviceAgentPoco.AndroidDevice;
            agentPoco.EnrollementDate = DateTime.Now;
            agentPoco.EnrollementState = EnrollementState.Enrolled;
            agentPoco.Removed = false;
            var daoAgent = _daoAndroidFactory.CreateDaoAgent(daoTransaction);
            daoAgent.Update(agentPoco);
            daoTransaction.TransactionCommitted += () => _logger.Info("The device '" + device.Name + "' has been successfully enrolled");
        }

        /// <summary>
        /// Remove an existing device that has already been linked with the Android Management API.
        /// </summary>
        /// <remarks>
        /// Removing a device in this context means that AMAPI will no more manage it. It will be detached from the enterprise data management model.
        /// </remarks>
        /// <param name="daoTransaction">Transaction to use</param>
        /// <param name="agentPoco">Agent related to the mobile device</param>
        public void RemoveDevice(DaoTransaction daoTransaction, AgentPoco agentPoco)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            if (agentPoco == null)
            {
                throw new ArgumentNullException("agentPoco");
            }

            // A missing link is skipped, but the identity and agent below are still marked
            // removed.
            var daoAndroidDeviceAgent = _daoAndroidFactory.CreateDaoAndroidDeviceAgent(daoTransaction);
            var androidDeviceAgent = daoAndroidDeviceAgent.Get(agentPoco);
            if (androidDeviceAgent != null)
            {
                RemoveDevice(daoTransaction, daoAndroidDeviceAgent, androidDeviceAgent);
            }

            // Assumes an identity row exists for the agent.
            var daoAgentIdentity = _daoAndroidFactory.CreateDaoAgentIdentity(daoTransaction);
            var agentIdentity = daoAgentIdentity.Get(agentPoco.AgentIdentifier);
            agentIdentity.Removed = true;
            daoAgentIdentity.Update(agentIdentity);

            agentPoco.EnrollementState = EnrollementState.Unknown;
            agentPoco.Removed = true;
            var daoAgent = _daoAndroidFactory.CreateDaoAgent(daoTransaction);
            daoAgent.Update(agentPoco);
        }

        /// <summary>
        /// Deletes the device from the API with the enterprise's unenrollment message, or a
        /// built-in wipe message when that is blank. Only after the API delete returns true are the
        /// link and device rows deleted and the identity and agent marked removed.
        /// </summary>
        private void RemoveDevice(DaoTransaction daoTransaction, DaoAndroidDeviceAgent daoAndroidDeviceAgent, AndroidDeviceAgentPoco androidDeviceAgentPoco)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            if (daoAndroidDeviceAgent == null)
            {
                throw new ArgumentNullException("daoAndroidDeviceAgent");
            }

            if (androidDeviceAgentPoco == null)
            {
                throw new ArgumentNullException("androidDeviceAgentPoco");
            }

            var retireReason = androidDeviceAgentPoco.AndroidDevice.AndroidEnterprise.UnenrollmentMessage;
            if (string.IsNullOrWhiteSpace(retireReason))
            {
                retireReason = "As your device has been removed from the EMM solution, your work profile will be wiped now.";
            }

            var agentPoco = androidDeviceAgentPoco.Agent;
            var androidDevicePoco = androidDeviceAgentPoco.AndroidDevice;
            var devicesConnector = _connectorFactory.CreateForDevices();
            // A false result returns without local changes, so the device remains linked.
            if (!devicesConnector.Delete(androidDevicePoco.Name, null, retireReason))
            {
                return;
            }

            daoAndroidDeviceAgent.Delete(androidDeviceAgentPoco);

            var daoAndroidDevice = _daoAndroidFactory.CreateDaoAndroidDevice(daoTransaction);
            daoAndroidDevice.Delete(androidDevicePoco);

            var daoAgentIdentity = _daoAndroidFactory.CreateDaoAgentIdentity(daoTransaction);
            var agentIdentity = daoAgentIdentity.Get(agentPoco.AgentIdentifier);
            if (agentIdentity != null)
            {
                agentIdentity.Removed = true;
                daoAgentIdentity.Update(agentIdentity);
            }

            agentPoco.EnrollementState = EnrollementState.Unknown;
            agentPoco.Removed = true;
            var daoAgent = _daoAndroidFactory.CreateDaoAgent(daoTransaction);
            daoAgent.Update(agentPoco);
            daoTransaction.TransactionCommitted += () => _logger.Info("The device '" + androidDevicePoco.Name + "' has been successfully removed");
        }

        /// <summary>
        /// Each command method below follows the same pattern: it calls the devices connector for
        /// the device's API name, casts the operation metadata to the command type expected for
        /// that call, and stores the operation with the web GUID so ProcessOperation can report the
        /// outcome.
        /// </summary>
        private void LockDevice(DaoTransaction daoTransaction, AndroidDeviceAgentPoco androidDeviceAgent, LockAndroidCommand command)
        {
            var androidDevicePoco = androidDeviceAgent.AndroidDevice;

            var devicesConnector = _connectorFactory.CreateForDevices();
            var operation = devicesConnector.Lock(androidDevicePoco.Name, command.Model.Duration);
            SaveOperation(daoTransaction, androidDeviceAgent, operation, (LockDeviceCommand)operation.Metadata, command.WebGuid);
        }

        private void ResetPassword(DaoTransaction daoTransaction, AndroidDeviceAgentPoco androidDeviceAgent, ResetPasswordAndroidCommand command)
        {
            var devicesConnector = _connectorFactory.CreateForDevices();
            var androidDevicePoco = androidDeviceAgent.AndroidDevice;
            // The flags start empty and are ORed together. For example, RequireEntry true,
            // AskCredentialOnBoot false and LockDeviceAfterReset true give RequireEntry |
            // DoNotAskCredentialsOnBoot | LockNow. AskCredentialOnBoot is inverted because the API
            // flag expresses the opposite.
            var flags = ResetPasswordFlag.Unspecified;
            if (command.Model.RequireEntry)
            {
                flags |= ResetPasswordFlag.RequireEntry;
            }

            if (!command.Model.AskCredentialOnBoot)
            {
                flags |= ResetPasswordFlag.DoNotAskCredentialsOnBoot;
            }

            if (command.Model.LockDeviceAfterReset)
            {
                flags |= ResetPasswordFlag.LockNow;
            }

            var operation = devicesConnector.ResetPassword(androidDevicePoco.Name, command.Model.Password, flags, command.Model.Duration);
            SaveOperation(daoTransaction, androidDeviceAgent, operation, (ResetPasswordDeviceCommand)operation.Metadata, command.WebGuid);
        }

        private void RebootDevice(DaoTransaction daoTransaction, AndroidDeviceAgentPoco androidDeviceAgent, RebootAndroidCommand command)
        {
            var devicesConnector = _connectorFactory.CreateForDevices();
            var androidDevicePoco = androidDeviceAgent.AndroidDevice;

            var operation = devicesConnector.Reboot(androidDevicePoco.Name, command.Model.Duration);
            SaveOperation(daoTransaction, androidDeviceAgent, operation, (RebootDeviceCommand)operation.Metadata, command.WebGuid);
        }

        private void ClearAppsData(DaoTransaction daoTransaction, AndroidDeviceAgentPoco androidDeviceAgent, ClearAppsDataAndroidCommand command)
        {
            var devicesConnector = _connectorFactory.CreateForDevices();
            var androidDevicePoco = androidDeviceAgent.AndroidDevice;
            // Only package names are sent; other package details from the model are dropped.
            var packages = command.Model.Packages.Select(x => x.Name).ToArray();
            var operation = devicesConnector.ClearAppData(androidDevicePoco.Name, packages, command.Model.Duration);
            var clearAppsDataCommand = (ClearAppsDataDeviceCommand)operation.Metadata;
            SaveOperation(daoTransaction, androidDeviceAgent, operation, clearAppsDataCommand, command.WebGuid);
        }

        /// <summary>
        /// 1. https://developers.google.com/android/management/reference/rest/v1/enterprises.devices/startLostMode
        /// 2. https://developers.google.com/android/reference/com/google/android/apps/work/clouddpc/model/LockTaskFeatures
        /// </summary>
        private void LostDevice(DaoTransaction daoTransaction, AndroidDeviceAgentPoco androidDeviceAgent, StartLostModeAndroidCommand command)
        {
            var devicesConnector = _connectorFactory.CreateForDevices();
            var androidDevicePoco = androidDeviceAgent.AndroidDevice;
            // The enterprise display name is shown as the organization on the lost screen;
            // message, phone and email come from the command.
            var lostModeParams = new StartLostModeParams
            {
                LostMessage = new UserFacingMessage { DefaultMessage = command.Model.LostMessage },
                LostOrganization = new UserFacingMessage { DefaultMessage = androidDevicePoco.AndroidEnterprise.DisplayName },
                LostPhoneNumber = new UserFacingMessage { DefaultMessage = command.Model.PhoneNumber },
                LostEmailAddress = command.Model.EmailAddress
            };
            var operation = devicesConnector.StartLostMode(androidDevicePoco.Name, lostModeParams, command.Model.Duration);
            var startLostModeCommand = (StartLostModeDeviceCommand)operation.Metadata;
            SaveOperation(daoTransaction, androidDeviceAgent, operation, startLostModeCommand, command.WebGuid);
        }

        private void RetrievedDevice(DaoTransaction daoTransaction, AndroidDeviceAgentPoco androidDeviceAgent, StopLostModeAndroidCommand command)
        {
            var devicesConnector = _connectorFactory.CreateForDevices();
            var androidDevicePoco = androidDeviceAgent.AndroidDevice;
            var operation = devicesConnector.StopLostMode(androidDevicePoco.Name, command.Model.Duration);
            var stopLostModeCommand = (StopLostModeDeviceCommand)operation.Metadata;
            SaveOperation(daoTransaction, androidDeviceAgent, operation, stopLostModeCommand, command.WebGuid);
        }

        private void RelinquishDevice(DaoTransaction daoTransaction, AndroidDeviceAgentPoco androidDeviceAgent, RelinquishOwnershipAndroidCommand command)
        {
            var devicesConnector = _connectorFactory.CreateForDevices();
            var androidDevicePoco = androidDeviceAgent.AndroidDevice;
            var operation = devicesConnector.RelinquishOwnership(androidDevicePoco.Name, command.Model.Duration);
            SaveOperation(daoTransaction, androidDeviceAgent, operation, (RelinquishOwnershipDeviceCommand)operation.Metadata, command.WebGuid);
        }

        /// <summary>
        /// Updates the display name, contact details and group of an enterprise and then re-runs
        /// CheckEnterprise, committing the result. Only managed Google Play Accounts enterprises
        /// get a remote patch; for others the display name is read back from the API unchanged.
        /// </summary>
        public void SetEnterpriseSettings(DaoTransaction daoTransaction, Guid enterpriseId, string displayName, int groupId, AndroidContactInfoModel androidContactInfo)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            if (enterpriseId == Guid.Empty)
            {
                throw new ArgumentNullException("enterpriseId");
            }

            var daoAndroidEnterprise = _daoAndroidFactory.CreateDaoAndroidEnterprise(daoTransaction);
            var androidEnterprisePoco = daoAndroidEnterprise.Get(enterpriseId);
            if (androidEnterprisePoco == null)
            {
                throw new ObjectNotFoundException(enterpriseId, typeof(AndroidEnterprisePoco));
            }

            // Registered first so that both the success commit and the failure commit trigger the
            // refresh.
            daoTransaction.TransactionCommitted += () => _asyncEngine.RefreshAndroid(true);

            var enterprisesConnector = _connectorFactory.CreateForEnterprises();

            var enterprise = enterprisesConnector.Get(androidEnterprisePoco.Name);
            // The type decides whether display name and contact info are sent at all; other
            // enterprise types ignore the values passed in.
            var isManagedGooglePlayAccountsEnterprise = enterprise.EnterpriseType == EnterpriseType.ManagedGooglePlayAccountsEnterprise;
            string[] updatedFields = null;
            if (isManagedGooglePlayAccountsEnterprise)
            {
                enterprise.DisplayName = displayName;
                enterprise.ContactInfo = new ContactInfo
                {
                    Email = androidContactInfo.ContactEmail,
                    DataProtectionOfficerName = androidContactInfo.DataProtectionOfficerName,
                    DataProtectionOfficerEmail = androidContactInfo.DataProtectionOfficerEmail,
                    DataProtectionOfficerPhone = androidContactInfo.DataProtectionOfficerPhone,
                    EuRepresentativeName = androidContactInfo.EuRepresentativeName,
                    EuRepresentativeEmail = androidContactInfo.EuRepresentativeEmail,
                    EuRepresentativePhone = androidContactInfo.EuRepresentativePhone
                };
                updatedFields = new[]
                {
                    "enterpriseDisplayName",
                    "contactInfo",
                    "contactInfo.dataProtectionOfficerName",
                    "contactInfo.dataProtectionOfficerEmail",
                    "contactInfo.dataProtectionOfficerPhone",
                    "contactInfo.euRepresentativeName",
                    "contactInfo.euRepresentativeEmail",
                    "contactInfo.euRepresentativePhone"
                };
            }

            try
            {
                // The update mask lists each contact field so the patch replaces exactly those
                // fields.
                if (isManagedGooglePlayAccountsEnterprise && updatedFields != null)
                {
                    enterprise = enterprisesConnector.Patch(enterprise.Name, enterprise, string.Join(",", updatedFields));
                }

                // The local display name always takes the API value, either as patched or as
                // fetched.
                androidEnterprisePoco.DisplayName = enterprise.DisplayName;
                var daoGroupManual = _daoAndroidFactory.CreateDaoGroupManual(daoTransaction);
                // A top-level group with the given id is used. For end-user installations the root
                // group id is also accepted. Any other id leaves the group unchanged.
                var groupManual = daoGroupManual.GetTopLevelGroup(groupId);
                if (groupManual != null)
                {
                    androidEnterprisePoco.Group = groupManual;
                }
                else if (IsEndUserInstallation && daoGroupManual.GetRootGroup().Id == groupId)
                {
                    androidEnterprisePoco.Group = daoGroupManual.GetRootGroup();
                }

                // Re-checks topic, policies, tokens and devices, which also resets the status to
                // Ready or MissingGroup after the group change.
                CheckEnterprise(daoTransaction, enterprisesConnector, daoAndroidEnterprise, androidEnterprisePoco, enterprise);
                daoAndroidEnterprise.Update(androidEnterprisePoco);
                daoTransaction.Commit();
            }
            catch
            {
                // A failure is stored as Error and committed before the exception is rethrown.
                androidEnterprisePoco.Status = EnterpriseStatus.Error;
                daoAndroidEnterprise.Update(androidEnterprisePoco);
                daoTransaction.Commit();
                throw;
            }
        }

        /// <summary>
        /// Deletes the token in the API first; only a true result removes the local row and
        /// commits.
        /// </summary>
        public void DeleteEnrollmentToken(DaoTransaction daoTransaction, int enrollmentTokenId)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            var daoAndroidEnrollmentToken = _daoAndroidFactory.CreateDaoAndroidEnrollmentToken(daoTransaction);
            var androidEnrollmentTokenPoco = daoAndroidEnrollmentToken.Get(enrollmentTokenId);
            if (androidEnrollmentTokenPoco == null)
            {
                throw new ObjectNotFoundException(enrollmentTokenId, typeof(AndroidEnrollmentTokenPoco));
            }

            var connector = _connectorFactory.CreateForEnrollmentTokens();
            if (!connector.Delete(androidEnrollmentTokenPoco.Name))
            {
                return;
            }

            DeleteEnrollmentTokens(daoTransaction, daoAndroidEnrollmentToken, new[] { androidEnrollmentTokenPoco });
            daoTransaction.Commit();
        }

        /// <summary>
        /// The default policy of an enterprise can never be deleted. For others, the remote delete
        /// must succeed before the local row is removed and the transaction committed.
        /// </summary>
        public void DeletePolicy(DaoTransaction daoTransaction, int policyId)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            var daoAndroidPolicy = _daoAndroidFactory.CreateDaoAndroidPolicy(daoTransaction);
            var androidPolicyPoco = daoAndroidPolicy.Get(policyId);
            if (androidPolicyPoco == null)
            {
                throw new ObjectNotFoundException(policyId, typeof(AndroidPolicyPoco));
            }

            if (androidPolicyPoco.IsDefaultPolicy)
            {
                throw new AndroidDevicesManagementException("Unable to delete the default policy of an enterprise");
            }

            var policiesConnector = _connectorFactory.CreateForPolicies();
            if (!policiesConnector.Delete(androidPolicyPoco.Name))
            {
                return;
            }

            DeletePolicies(daoTransaction, daoAndroidPolicy, new[] { androidPolicyPoco });
            daoTransaction.Commit();
        }

        /// <summary>
        /// Requests an iframe web token for the enterprise with the chosen features and the HTTPS
        /// endpoint as parent frame, and returns only its value together with the local display
        /// name.
        /// </summary>
        public AndroidWebTokenModel GetWebToken(DaoTransaction daoTransaction, Guid enterpriseId, IframeFeatures iframeFeatures = IframeFeatures.None)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            var daoAndroidEnterprise = _daoAndroidFactory.CreateDaoAndroidEnterprise(daoTransaction);
            var androidEnterprise = daoAndroidEnterprise.Get(enterpriseId);
            if (androidEnterprise == null)
            {
                throw new ObjectNotFoundException(enterpriseId, typeof(AndroidEnterprisePoco));
            }

            var webTokensConnector = _connectorFactory.CreateForWebTokens();
            var webToken = new WebToken
            {
                ParentFrameUrl = string.Format("{0}", _applicationsIframeUrl),
                EnabledFeatures = iframeFeatures
            };
            webToken = webTokensConnector.Create(androidEnterprise.Name, webToken);
            return new AndroidWebTokenModel
            {
                EnterpriseName = androidEnterprise.DisplayName,
                Value = webToken.Value
            };
        }

        /// <summary>
        /// Assumes the agent has an Android device link, since its enterprise group sets the limit
        /// for the move.
        /// </summary>
        public bool CanMoveDeviceToTargetGroup(DaoTransaction daoTransaction, DaoGroupManual daoGroupManual, AgentPoco agent, GroupManual targetGroup)
        {
            // Test if target group is in enterprise group range.
            // Eg.: target group '/Android/MyEnterprise/Level1/Level2', enterprise group '/Android/MyEnterprise/Level1' => The group is valid
            var daoAndroidDeviceAgent = _daoAndroidFactory.CreateDaoAndroidDeviceAgent(daoTransaction);
            var deviceAgent = daoAndroidDeviceAgent.Get(agent);
            var enterpriseGroup = deviceAgent.AndroidDevice.AndroidEnterprise.Group;

            // If you're an ITA, you can also move devices to root group
            if (IsEndUserInstallation)
            {
                // In end-user installations an enterprise bound to the root group allows any
                // target group.
                var rootGroup = daoGroupManual.GetRootGroup();
                if (enterpriseGroup == rootGroup)
                {
                    return true;
                }
            }

            // Otherwise the target must be the enterprise group itself or one of its descendants.
            return enterpriseGroup == targetGroup || Miletia.Common.Manager.GroupsUtils.IsAncestorOf(enterpriseGroup, targetGroup);
        }

        /// <summary>
        /// Deletes expired enrollment tokens on a background task with its own transaction. A local
        /// row is removed only after its API delete returns true. The finally block commits and
        /// closes the session on every path, including the early return and a failure.
        /// </summary>
        private void StartCleaningProcess()
        {
            var task = new Task(() =>
            {
                var daoTransaction = _daoAndroidFactory.CreateDaoTransaction();
                daoTransaction.Begin();
                try
                {
                    var daoAndroidEnrollmentToken = _daoAndroidFactory.CreateDaoAndroidEnrollmentToken(daoTransaction);
                    var expiredTokens = daoAndroidEnrollmentToken.GetExpired();
                    // With no expired tokens the task returns, and the finally block still commits
                    // and closes the session.
                    if (expiredTokens.Count == 0)
                    {
                        return;
                    }

                    var enrollmentTokenConnector = _connectorFactory.CreateForEnrollmentTokens();
                    foreach (var expiredToken in expiredTokens)
                    {
                        // A token whose API delete returns false keeps its local row and is tried
                        // again on the next start.
                        if (enrollmentTokenConnector.Delete(expiredToken.Name))
                        {
                            daoAndroidEnrollmentToken.Delete(expiredToken);
                            daoTransaction.TransactionCommitted += () => _logger.Info("The enrollment token '" + expiredToken.Name + "' has been successfully deleted");
                        }
                    }
                }
                catch
                {
                    _logger.Warn("Unable to clean expired Android enrollment tokens");
                    throw;
                }
                finally
                {
                    daoTransaction.Commit();
                    daoTransaction.CloseSession();
                }
            });
            task.Start();
        }

        /// <summary>
        /// Process "Usage Logs".
        /// </summary>
        /// <example>Lost Mode Outgoing Phone Call; Stop Lost Mode User Attempt</example>
        public void ProcessLogEvent<T>(DaoTransaction daoTransaction, AndroidDevicePoco androidDevice, DateTime retrievalTime, T usageLogEvent)
            where T : UsageLogEvent
        {
            // Only a successful user attempt to leave lost mode changes state here, by clearing
            // LostModeEnabled on the object passed in. Other events are accepted and ignored, and
            // the caller persists the device.
            if (usageLogEvent is LostModeOutgoingPhoneCallEvent)
            {
                // Data => { phoneNumber }
            }
            else if (usageLogEvent is StopLostModeUserAttemptEvent)
            {
                // Data => { status }
                var stopLostModeUserAttemptEvent = (StopLostModeUserAttemptEvent)(object)usageLogEvent;
                // The cast through object is needed because a generic T cannot be cast straight to
                // a concrete event class.
                if (stopLostModeUserAttemptEvent.Data.Status == gapi.models.log_events.Status.AttemptSucceeded)
                {
                    androidDevice.LostModeEnabled = false;
                }
            }
        }

        /// <summary>
        /// Process a command received from web
        /// </summary>
        /// <param name="daoTransaction">Transaction</param>
        /// <param name="agent">Agent to process the command on</param>
        /// <param name="androidCommand">Command to process</param>
        /// <returns>Error message if nothing has been processed or null of the command has been correctly sent to the Android Management API.</returns>
        public CommandResponse ProcessCommand(DaoTransaction daoTransaction, AgentPoco agent, IAndroidCommand<IAndroidModel> androidCommand)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            if (agent == null)
            {
                throw new ArgumentNullException("agent");
            }

            // A null return means the command was sent to the API and its result will arrive
            // through ProcessOperation. A non-null response is final at once, as for a missing
            // device link, an unknown command, or a policy deployment.
            var daoAndroidDeviceAgent = _daoAndroidFactory.CreateDaoAndroidDeviceAgent(daoTransaction);
            var androidDeviceAgent = daoAndroidDeviceAgent.Get(agent);
            if (androidDeviceAgent == null)
            {
                // Unable to find the device AND agent. Should never occurred
                return new CommandResponse { Date = DateTime.Now, WebGuid = androidCommand.WebGuid, ResponseValue = new ModelError { MessageNumber = 0x60000003 } };
            }

            var lockAndroidCommand = androidCommand as LockAndroidCommand;
            if (lockAndroidCommand != null)
            {
                LockDevice(daoTransaction, androidDeviceAgent, lockAndroidCommand);
                return null;
            }

            var resetPasswordAndroidCommand = androidCommand as ResetPasswordAndroidCommand;
            if (resetPasswordAndroidCommand != null)
            {
                ResetPassword(daoTransaction, androidDeviceAgent, resetPasswordAndroidCommand);
                return null;
            }

            var rebootAndroidCommand = androidCommand as RebootAndroidCommand;
            if (rebootAndroidCommand != null)
            {
                RebootDevice(daoTransaction, androidDeviceAgent, rebootAndroidCommand);
                return null;
            }

            var relinquishOwnershipAndroidCommand = androidCommand as RelinquishOwnershipAndroidCommand;
            if (relinquishOwnershipAndroidCommand != null)
            {
                RelinquishDevice(daoTransaction, androidDeviceAgent, relinquishOwnershipAndroidCommand);
                return null;
            }

            var clearAppsDataAndroidCommand = androidCommand as ClearAppsDataAndroidCommand;
            if (clearAppsDataAndroidCommand != null)
            {
                ClearAppsData(daoTransaction, androidDeviceAgent, clearAppsDataAndroidCommand);
                return null;
            }

            var startLostModeAndroidCommand = androidCommand as StartLostModeAndroidCommand;
            if (startLostModeAndroidCommand != null)
            {
                LostDevice(daoTransaction, androidDeviceAgent, startLostModeAndroidCommand);
                return null;
            }

            var stopLostModeAndroidCommand = androidCommand as StopLostModeAndroidCommand;
            if (stopLostModeAndroidCommand != null)
            {
                RetrievedDevice(daoTransaction, androidDeviceAgent, stopLostModeAndroidCommand);
                return null;
            }

            // Policy deployment is the only command answered synchronously, because it patches the
            // device instead of starting an operation.
            var deployPolicyCommand = androidCommand as DeployPolicyCommand;
            if (deployPolicyCommand != null)
            {
                return DeployPolicy(daoTransaction, androidDeviceAgent, deployPolicyCommand);
            }

            // Unknown command
            return new CommandResponse { WebGuid = androidCommand.WebGuid, ResponseValue = new ModelError { MessageNumber = 0x60000001 } };
        }

        /// <summary>
        /// Compares the target policy with the device state fetched from the API. Already applied
        /// or already requested gives an informational error. Otherwise the requested policy is
        /// patched and the command model is returned. In every case the local device is refreshed
        /// from the API data.
        /// </summary>
        private CommandResponse DeployPolicy(DaoTransaction daoTransaction, AndroidDeviceAgentPoco androidDeviceAgent, DeployPolicyCommand command)
        {
            var daoAndroidPolicy = _daoAndroidFactory.CreateDaoAndroidPolicy(daoTransaction);
            CommandResponse commandResponse;
            var daoAndroidDevice = _daoAndroidFactory.CreateDaoAndroidDevice(daoTransaction);
            var androidDevicePoco = androidDeviceAgent.AndroidDevice;
            var androidPolicyPoco = daoAndroidPolicy.Get(command.Model.PolicyName);
            var devicesConnector = _connectorFactory.CreateForDevices();
            var device = devicesConnector.Get(androidDevicePoco.Name);
            // Assumes the policy named in the command exists locally.
            if (device.AppliedPolicyName == androidPolicyPoco.Name)
            {
                commandResponse = new CommandResponse
                {
                    WebGuid = command.WebGuid,
                    Date = DateTime.Now,
                    ResponseValue = new ModelError { MessageNumber = 0x60030001 } // Excpected policy already applied to the device
                };
            }
            else if (device.PolicyName == androidPolicyPoco.Name)
            {
                commandResponse = new CommandResponse
                {
                    WebGuid = command.WebGuid,
                    Date = DateTime.Now,
                    ResponseValue = new ModelError { MessageNumber = 0x60030002 } // Expected policy applied to device but not applied yet
                };
            }
            else
            {
                // The update mask limits the patch to the policy name; the returned device
                // replaces the fetched one.
                device.PolicyName = androidPolicyPoco.Name;
                device = devicesConnector.Patch(androidDevicePoco.Name, device, "policyName");
                commandResponse = new CommandResponse
                {
                    WebGuid = command.WebGuid,
                    Date = DateTime.Now,
                    ResponseValue = command.Model
                };
            }

            androidDevicePoco.RawDevice = device;
            // The local policy follows the applied policy, so right after a patch it may still be
            // the previous policy until the device reports the new one. GetPolicy throws when the
            // applied name is blank.
            androidDevicePoco.AndroidPolicy = GetPolicy(daoTransaction, device.AppliedPolicyName);
            androidDevicePoco.LastUpdateDate = DateTime.UtcNow;
            daoAndroidDevice.Update(androidDevicePoco);
            return commandResponse;
        }

        /// <summary>
        /// Returns the enterprise's policies for a device, passing its applied and requested policy
        /// names so the grid can mark them.
        /// </summary>
        public PagedModel<AndroidPolicyModel> GetApplicablePolicies(DaoTransaction daoTransaction, Guid agentIdentifier, GridQuery gridQuery, string defaultPolicyName)
        {
            var daoAgent = _daoAndroidFactory.CreateDaoAgent(daoTransaction);
            var agent = daoAgent.Get(agentIdentifier);
            var daoDeviceAgent = _daoAndroidFactory.CreateDaoAndroidDeviceAgent(daoTransaction);
            var deviceAgent = daoDeviceAgent.Get(agent);
            var androidDevicePoco = deviceAgent.AndroidDevice;
            var device = androidDevicePoco.RawDevice;

            // Uses the stored raw device, so the marks reflect the last synced state and not a
            // fresh API read.
            return GetPolicies(daoTransaction, androidDevicePoco.AndroidEnterprise, gridQuery, defaultPolicyName, device.AppliedPolicyName, device.PolicyName);
        }

        public PagedModel<AndroidPolicyModel> GetPolicies(DaoTransaction daoTransaction, Guid enterpriseId, GridQuery gridQuery, string defaultPolicyName)
        {
            var androidEnterprisePoco = GetEnterprise(daoTransaction, enterpriseId);
            return GetPolicies(daoTransaction, androidEnterprisePoco, gridQuery, defaultPolicyName);
        }

        private Application GetApplication(AndroidEnterprisePoco androidEnterprise, string packageName, string locale)
        {
            var applicationConnector = _connectorFactory.CreateForApplications();
            return applicationConnector.Get(androidEnterprise.Name, packageName, locale);
        }

        /// <summary>
        /// Fetches the application from the API and fills name, icon, managed properties and Play
        /// Store availability. Only when a policy id is given is the stored policy read for the
        /// application's configuration template id. An unknown application gives null.
        /// </summary>
        public AndroidApplicationDetails GetApplicationDetails(DaoTransaction daoTransaction, AndroidEnterprisePoco enterprise, string packageName, int? policyId, string locale = null)
        {
            var application = GetApplication(enterprise, packageName, locale);
            if (application == null)
            {
                return null;
            }

            var result = new AndroidApplicationDetails
            {
                PackageName = packageName,
                ApplicationName = application.Title,
                IconUrl = application.SmallIconUrl,
                ManagedProperties = application.ManagedProperties,
                // Google returns an URL which is available for https://developers.google.com/android/management/reference/rest/v1/enterprises.applications#DistributionChannel but it is not redirected to PlayStore
                IsAvailableInPlayStore = !packageName.StartsWith("com.google.enterprise.webapp.") && string.Equals(application.DistributionChannel, "PUBLIC_GOOGLE_HOSTED", StringComparison.OrdinalIgnoreCase)
            };
            if (!policyId.HasValue)
            {
                // Early exit if we don't have enough information to retrieve advanced parameters.
                return result;
            }

            // An id that does not match a policy throws instead of returning partial details.
            var androidPolicyPoco = GetPolicy(daoTransaction, policyId.Value);
            if (androidPolicyPoco == null)
            {
                throw new ObjectNotFoundException(policyId.Value, typeof(AndroidPolicyPoco));
            }

            // A policy without an applications list, or without this package, leaves TemplateId
            // null.
            var applicationPolicy = androidPolicyPoco.RawPolicy.Applications?.FirstOrDefault(x => x.PackageName == packageName);
            result.TemplateId = applicationPolicy?.ManagedConfigurationTemplate?.TemplateId;
            return result;
        }

        /// <summary>
        /// Clears the managed configuration template of one package in the stored policy copy.
        /// Nothing is sent to the API here, and the caller commits.
        /// </summary>
        public void DeleteApplicationAdvancedConfiguration(DaoTransaction daoTransaction, string packageName, int policyId)
        {
            var androidPolicyPoco = GetPolicy(daoTransaction, policyId);
            var applicationPolicy = androidPolicyPoco.RawPolicy.Applications.FirstOrDefault(x => x.PackageName == packageName);
            if (applicationPolicy != null)
            {
                applicationPolicy.ManagedConfigurationTemplate = null;
                var daoAndroidPolicy = _daoAndroidFactory.CreateDaoAndroidPolicy(daoTransaction);
                daoAndroidPolicy.Update(androidPolicyPoco);
            }
        }

        /// <summary>
        /// Returns the application's named permissions grouped by localized category name, with the
        /// category lists sorted by key and each list sorted by permission name. The Others
        /// category is added after the sorted ones. An unknown application throws, and
        /// applicationName is set from the application title.
        /// </summary>
        public IDictionary<string, List<AndroidApplicationPermission>> GetApplicationPermissions(AndroidEnterprisePoco androidEnterprise, string packageName, string locale, out string applicationName)
        {
            var application = GetApplication(androidEnterprise, packageName, locale);
            if (application == null)
            {
                throw new AndroidDevicesManagementException("Application not found with package name: " + packageName);
            }

            applicationName = application.Title;

            // The first letter of each name is upper-cased, so "read contacts" becomes "Read
            // contacts". Every value starts as Unspecified, so no policy setting is reflected.
            var sourceResult = application.Permissions.Where(x => !string.IsNullOrWhiteSpace(x.Name)).Select(p => new AndroidApplicationPermission
            {
                PermissionId = p.PermissionId,
                Name = string.Format("{0}", p.Name[0]).ToUpper() + p.Name.Substring(1),
                Value = PermissionPolicy.Unspecified
            })
                .GroupBy(x => x.PermissionId.GetCategory())
                .ToDictionary(x => x.Key, x => x.ToList());

            // Group by permission category
            var result = sourceResult.Where(x => x.Key != PermissionCategory.Others)
                .ToDictionary(
                    x => Localization.Instance[string.Format("AndroidDeviceManagement_PermissionCategory_{0}", x.Key)],
                    x => x.Value)
                .OrderBy(x => x.Key)
                .ToDictionary(x => x.Key, x => x.Value
                    .OrderBy(p => p.Name)
                    .ToList());
            // Others is kept out of the sorted block and added afterwards so that it follows the
            // other categories.
            List<AndroidApplicationPermission> othersPermissions;
            if (sourceResult.TryGetValue(PermissionCategory.Others, out othersPermissions))
            {
                result.Add(
                    Localization.Instance[string.Format("AndroidDeviceManagement_PermissionCategory_{0}", PermissionCategory.Others)],
                    othersPermissions.OrderBy(p => p.Name).ToList());
            }
            return result;
        }

        /// <summary>
        /// Mails enrollment instructions for one token to each recipient. The message holds the
        /// token value in text and as a QR code picture, along with the theme logo.
        /// </summary>
        public void CreateEnrollmentTokenProvisioningInformationMail(DaoTransaction daoTransaction, int enrollmentTokenId, string recipientsList)
        {
            var daoAndroidEnrollmentToken = _daoAndroidFactory.CreateDaoAndroidEnrollmentToken(daoTransaction);
            var androidEnrollmentTokenPoco = daoAndroidEnrollmentToken.Get(enrollmentTokenId);
            if (androidEnrollmentTokenPoco == null)
            {
                throw new ObjectNotFoundException(enrollmentTokenId, typeof(AndroidEnrollmentTokenPoco));
            }

            var applicationTitle = Localization.Instance["Header_Manager"];
            // The null argument is passed to GetExternalHttpsAddress as it stands.
            var externalHttpsAddress = ManagerUtils.GetExternalHttpsAddress(null);
            var parameters = new[]
            {
                Localization.Instance["Mail_SentBy"],
                Localization.Instance["AndroidDevicesManagement_DeviceEnrollmentInstuctions"],
                Localization.Instance["AndroidDevicesManagement_EnrollDevice_Message_1"],
                Localization.Instance["AndroidDevicesManagement_EnrollDevice_Message_2"],
                Localization.Instance["AndroidDevicesManagement_EnrollDevice_Message_Choice_1"],
                androidEnrollmentTokenPoco.RawEnrollmentToken.Value,
                Localization.Instance["AndroidDevicesManagement_EnrollDevice_Message_Choice_2"]
            };
            var mailToSend = MailUtils.GetMailFromTemplate("provisioning-information", applicationTitle, externalHttpsAddress, parameters);
            // Recipients may be separated by commas, spaces or semicolons; empty entries are
            // dropped, so "a@x, b@y" gives two recipients.
            foreach (var recipient in recipientsList.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                mailToSend.To.Add(recipient);
            }

            var qrCode = androidEnrollmentTokenPoco.RawEnrollmentToken.QrCode;
            // The logo path is relative and built from the configured theme name.
            var fullLogoPath = "Content\\themes\\" + OemConfiguration.Theme + "\\images\\logo.png";
            mailToSend.Pictures.Add("logo.png", fullLogoPath);
            var qrCodeData = new QRCodeGenerator().CreateQrCode(qrCode, QRCodeGenerator.ECCLevel.Q);
            var qrCodeGraphData = new QRCode(qrCodeData);
            var binCount = qrCodeData.ModuleMatrix.Count;
            // The pixel size aims at about a 250-pixel image with integer division. For example,
            // 33 modules give 7 pixels per module, about 231 pixels.
            var pixelSize = 250 / binCount;
            using (var qrCodeImage = qrCodeGraphData.GetGraphic(pixelSize))
            {
                using (var memoryStream = new MemoryStream())
                {
                    qrCodeImage.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                    // The stream is rewound after saving, although ToArray copies the whole buffer
                    // whatever the position.
                    memoryStream.Position = 0;
                    mailToSend.Pictures.Add("tokenQrCode", memoryStream.ToArray());
                }
            }

            MailUtils.SendMail(mailToSend, null);
        }

        /// <summary>
        /// Delegates to the device-agent DAO for the compliance summary of the given user.
        /// </summary>
        public AndroidComplianceModel GetCompliance(DaoTransaction daoTransaction, UserPoco user)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }

            var daoAndroidDeviceAgent = _daoAndroidFactory.CreateDaoAndroidDeviceAgent(daoTransaction);
            return daoAndroidDeviceAgent.GetCompliance(user);
        }
    }
}
