/*
 * Process-wide singleton that loads, caches and applies licenses through a data-access factory and
 * a license engine, and tracks whether the manager is locked because its license has expired.
 * Start deletes legacy licenses marked for removal, loads the current license, evaluates expiry
 * and arms an hourly timer that re-checks it in its own read-only transaction. The lookup prefers
 * hashed licenses, falls back to legacy ones, and otherwise picks a basic or free license based on
 * the admin profile; the last non-null result is cached in a shared field. Uploading is a staged
 * sequence: SetUploadedLicense stores a file, ExtractUploadedLicense previews it, and
 * ApplyLicenseFile saves it, re-checks expiry and reports whether users must log off.
 */
#region

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;
using Miletia.AccountEngine;
using Miletia.BaseConfiguration;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Common.Utils.Converters;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Identity;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.WebManager;
using Miletia.LicenseEngine.Models;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.ManagerMqtt;

#endregion

namespace Miletia.LicenseEngine
{
    /// <summary>
    /// Every member shares the instance state below, so callers reach it through CreateInstance
    /// rather than a constructor.
    /// </summary>
    public class LicenseManager : ILicenseManager, IEngine, IDaoExtension
    {
        #region Private Members

        /// <summary>
        /// Single instance published by CreateInstance; the constructor is private.
        /// </summary>
        private static LicenseManager _instance;

        private readonly ILogger _logger;
        /// <summary>
        /// Created disabled in the constructor; ForceCheckLicense arms it to fire every hour.
        /// </summary>
        private readonly Timer _checkExpiredLicenseTimer;
        private readonly DaoFactory _daoFactory;
        private readonly LicenseEngine _licenseEngine;

        /// <summary>
        /// Last non-null license found by GetLicenseInfo; a later lookup that returns null leaves
        /// it unchanged, and GetRegistrationInfo reads it before querying the database.
        /// </summary>
        private LicenseInfo _licenseInfo;
        /// <summary>
        /// Written only by CheckExpiredLicense and read by DisplayLockUi; true when no license is
        /// known or a registered license is past its date.
        /// </summary>
        private bool _isExpiredLicense;
        /// <summary>
        /// File name and bytes staged by SetUploadedLicense; ApplyLicenseFile clears it only after
        /// the engine accepts the license, so a rejected file stays staged.
        /// </summary>
        private Tuple<string, byte[]> _uploadedLicense = null;

        #endregion

        #region Public Members

        public static LicenseManager CreateInstance()
        {
            // With a factory, LazyInitializer may run the constructor on several racing threads,
            // but only the first stored instance is kept and returned to every caller.
            return LazyInitializer.EnsureInitialized(ref _instance, () => new LicenseManager());
        }

        public string Name => "License Manager";

        public bool RunSynchronously => true;

        public void Start()
        {
            // The transaction starts read-only and becomes writable only when there are legacy
            // licenses to delete.
            var daoTransaction = _daoFactory.CreateDaoTransaction();
            daoTransaction.Begin(false);
            daoTransaction.IsReadOnly = true;

            try
            {
                var start = DateTime.UtcNow;
                var daoLicense = _daoFactory.CreateDaoLicense(daoTransaction);
                var legacyLicenseExpired = daoLicense.GetLegacyLicensesToDelete();
                if (legacyLicenseExpired != null && legacyLicenseExpired.Count > 0)
                {
                    // Writes are enabled just before the deletes; with nothing to delete, the
                    // transaction stays read-only.
                    daoTransaction.IsReadOnly = false;
                    foreach (var luc in legacyLicenseExpired)
                        daoLicense.Delete(luc);
                }

                // Also fills the cached license field that later calls read.
                var licenseInfo = GetLicenseInfo(daoTransaction);

                _logger.Warn($@"License loaded in {(DateTime.UtcNow - start).TotalMilliseconds} ms");

                // Evaluates expiry immediately and only then starts the timer, so the lock flag is
                // already set when Start returns.
                ForceCheckLicense(licenseInfo);
            }
            catch
            {
                _logger.Info("############################ License Manager could not be initialized #############################");
                // The error is rethrown so the caller sees the failed start; the finally block
                // still commits and closes the session.
                throw;
            }
            finally
            {
                // Runs on both success and failure, so deletions already issued are committed even
                // if loading the license throws.
                daoTransaction.Commit();
                daoTransaction.CloseSession();
            }
        }

        public string ManagerIdentifier => _licenseEngine.GetManagerIdentifier().ToString();

        /// <summary>
        /// Re-evaluates expiry now and restarts the hourly schedule, so the next timed check comes
        /// a full hour after this call.
        /// </summary>
        private void ForceCheckLicense(LicenseInfo licenseInfo)
        {
            CheckExpiredLicense(licenseInfo);
            _checkExpiredLicenseTimer.Change(TimeSpan.FromHours(1), TimeSpan.FromHours(1));
        }

        /// <summary>
        /// Builds a snapshot of the manager's identity, network adapters, agent counts, licenses,
        /// plugins and messaging account, formats it through the license engine and returns it as
        /// Base64.
        /// </summary>
        public string GetManagerInfo(DaoTransaction daoTransaction)
        {
            var daoAgent = _daoFactory.CreateDaoAgent(daoTransaction);
            var daoLicense = _daoFactory.CreateDaoLicense(daoTransaction);
            var licenseInfos = _licenseEngine.ExtractLicensesInfo(daoLicense);
            var pluginInfos = _daoFactory.CreateDaoPlugin(daoTransaction).GetAll().Select(x => new ManagerInfo.PluginInfo
            {
                Version = x.Version,
                Publisher = x.Publisher,
                Copyright = x.Copyright,
                Description = x.Description,
                Enabled = x.Enabled,
                Installed = x.Installed,
                PluginIdentifier = x.PluginIdentifier,
                PluginName = x.PluginName,
                Title = x.Title
            }).ToArray();

            var macAddresses = LicenseUtils.GetMacAddresses();

            string mqttAccount;
            try
            {
                var mqttInfo = MqttEngine.GetMqttInfo();
                var credentials = mqttInfo.GetCredentials();
                // When the MQTT user name equals the client id, one combined label is used;
                // otherwise both are listed. Example: user and client id both "m1" give
                // "Username/ClientID: m1".
                mqttAccount = credentials.User == mqttInfo.MqttClientId
                                  ? $"Username/ClientID: {mqttInfo.MqttClientId}"
                                  : $"Username: {credentials.User} / ClientID: {mqttInfo.MqttClientId}";
            }
            catch (MqttNotAvailableException)
            {
                // An unavailable MQTT service does not fail the report; the report simply has no
                // account.
                mqttAccount = null;
            }

            var managerInfo = new ManagerInfo
            {
                ManagerIdentifier = _licenseEngine.GetManagerIdentifier(),
                MacAddresses = macAddresses.ToArray(),
                Version = LicenseUtils.ManagerVersion,
                EnrolledAgents = daoAgent.CountAllEnrolledEnable(),
                AgentsWaitingEnrollment = daoAgent.CountAllWaitingEnrollment(),
                Licenses = licenseInfos.ToArray(),
                Plugins = pluginInfos,
                ReportDate = DateTime.UtcNow,
                PublicKey = _licenseEngine.GetPublicKey(),
                MqttAccount = mqttAccount,
                DnsName = DaoManagerConfiguration.GetDns(),
                IsSaasServer = ConfigurationManager.IsSaasServer()
            };

            return Convert.ToBase64String(_licenseEngine.Format(managerInfo));
        }

        public bool DisplayLockUi()
        {
            return _isExpiredLicense;
        }

        private LicenseManager()
        {
            _logger = Logger.GetLogger(this, "LicenseManager");
            _daoFactory = new DaoFactory();
            _licenseEngine = new LicenseEngine();
            _licenseInfo = null;
            // Constructed with no due time, so the callback does not run until ForceCheckLicense
            // calls Change.
            _checkExpiredLicenseTimer = new Timer(state =>
            {
                // Called without a license, so each tick reloads the license in a fresh
                // transaction.
                CheckExpiredLicense();
            });
        }

        /// <summary>
        /// When no license is passed in, opens its own read-only transaction to load one, then sets
        /// the lock flag from the result.
        /// </summary>
        private void CheckExpiredLicense(LicenseInfo licenseInfo = null)
        {
            _logger.Debug("Check license expiration");
            if (licenseInfo == null)
            {
                var daoTransaction = _daoFactory.CreateDaoTransaction();
                daoTransaction.Begin(false);
                daoTransaction.IsReadOnly = true;

                try
                {
                    licenseInfo = GetLicenseInfo(daoTransaction);
                }
                catch
                {
                    _logger.Error("############################ Unable to check license expiration #############################");
                    throw;
                }
                finally
                {
                    daoTransaction.Commit();
                    daoTransaction.CloseSession();
                }
            }

            // Null is possible only when nothing was ever cached, because GetLicenseInfo otherwise
            // returns the previous license.
            if (licenseInfo == null)
            {
                _logger.Warn("No license loaded → set manager license as expired");
                _isExpiredLicense = true;
            }
            else if (licenseInfo.IsExpired())
            {
                // IsExpired is true only for a Registered license dated before today, so free and
                // basic levels never set the lock here.
                _logger.Warn($@"License is expired since {licenseInfo.ExpirationDate:dd/MM/yyyy} → set manager license as expired");
                _isExpiredLicense = true;
            }
            else
            {
                _logger.Debug($@"License is valid until {licenseInfo.ExpirationDate:dd/MM/yyyy}");
                _isExpiredLicense = false;
            }
        }

        public bool? LastLicenseRequestSucceed { get; set; }

        public DateTime LastLicenseRequestDate { get; set; }

        /// <summary>
        /// Previews the staged upload without storing it. The method returns a license, sets
        /// isApplicable to true and fills md5Hash with the Base64 MD5 of the staged bytes only when
        /// the engine can read a license from them; otherwise it returns null and both outputs keep
        /// their defaults.
        /// </summary>
        public LicenseInfo ExtractUploadedLicense(out bool isApplicable, out string md5Hash)
        {
            LicenseInfo licenseInfo = null;
            isApplicable = false;
            md5Hash = null;

            if (_uploadedLicense?.Item2 != null)
            {
                licenseInfo = _licenseEngine.ExtractLicenseInfo(_uploadedLicense.Item2);
                if (licenseInfo != null)
                {
                    using (var md5 = MD5.Create())
                    {
                        // Hashes the same bytes in the same way as ApplyLicenseFile, so the
                        // preview hash matches the one passed to the engine when the license is
                        // applied.
                        var hash = md5.ComputeHash(_uploadedLicense.Item2);
                        md5Hash = Convert.ToBase64String(hash);
                        isApplicable = true;
                    }
                }
            }

            return licenseInfo;
        }

        /// <summary>Provide the available seats. The result depends on the license and the managed devices</summary>
        /// <param name="daoTransaction">The transaction in which to compute the result</param>
        /// <returns>The number of available seats</returns>
        public int GetAvailableSeatsQuantity(DaoTransaction daoTransaction)
        {
            // Zero is returned when no license is found.
            var result = 0;
            var license = GetLicenseInfo(daoTransaction);
            if (license != null)
            {
                var licenseUsage = LicenseUtils.GetLicenseUsage(_daoFactory, daoTransaction);
                // Can be negative when more devices are licensed than there are seats: 10 seats
                // with 12 licensed devices gives -2.
                result = license.Quantity - licenseUsage.LicensedDevices;
            }

            return result;
        }

        /// <summary>
        /// Read from the manager configuration on every access, so a changed setting takes effect
        /// on the next call.
        /// </summary>
        private int WarningDelay
        {
            get
            {
                DaoManagerConfiguration.GetConfig("license_warning_delay", out int warningDelay);
                return warningDelay;
            }
        }

        /// <summary>
        /// Loads both kinds of license and resolves the current one. The cache is updated, and the
        /// change logged once, only when the result is non-null and differs from the cached value;
        /// a null result returns the previously cached license.
        /// </summary>
        public LicenseInfo GetLicenseInfo(DaoTransaction daoTransaction)
        {
            _daoFactory.CreateDaoLicense(daoTransaction).GetLicenses(out var legacyLicenses, out var hashedLicenses);
            var licenseInfo = GetLicenseInfo(daoTransaction, legacyLicenses, hashedLicenses);
            if (licenseInfo != null && !licenseInfo.Equals(_licenseInfo))
            {
                _licenseInfo = licenseInfo;
                _logger.Info($@"License found : {_licenseInfo.RegistrationLevel} - {_licenseInfo.Quantity} seats - {_licenseInfo.ExpirationDate:dd/MM/yyyy}");
            }

            return _licenseInfo;
        }

        /// <summary>
        /// Hashed licenses take priority, legacy ones are used only when no hashed license exists,
        /// and with neither a built-in license is chosen; both arrays are dereferenced, so they
        /// must be non-null.
        /// </summary>
        public LicenseInfo GetLicenseInfo(DaoTransaction daoTransaction, LicensePoco[] legacyLicenses, LicensePoco[] hashedLicenses)
        {
            LicenseInfo result;
            if (hashedLicenses.Length > 0) //we have new licenses
            {
                result = _licenseEngine.GetCurrentLicense(hashedLicenses);
            }
            else
            {
                result = legacyLicenses.Length > 0
                             ? _licenseEngine.ExtrapolateLegacyLicenses(legacyLicenses)
                             : DetermineFreeLicense(daoTransaction);
            }

            return result;
        }

        /// <summary>
        /// Picks the engine's basic license when the admin's profile name equals this literal, and
        /// the free license otherwise, including when there is no admin or no profile;
        /// UpgradeFreeRegistration deletes the profile with the same name.
        /// </summary>
        private LicenseInfo DetermineFreeLicense(DaoTransaction daoTransaction)
        {
            var daoUser = _daoFactory.CreateDaoUser(daoTransaction);
            var admin = daoUser.GetAdmin();
            return admin?.Profile?.Name == @"c1568b8c-ed8a-427b-93a5-6616607754ec"
                       ? _licenseEngine.BasicLicense
                       : _licenseEngine.FreeLicense;
        }

        /// <summary>
        /// Uses the cached license when one exists and queries only when nothing is cached; usage
        /// counts are scoped to the given user and can exclude Android agents.
        /// </summary>
        public RegistrationInfo GetRegistrationInfo(DaoTransaction daoTransaction, UserPoco userPoco, bool excludeAndroidAgents)
        {
            var licenseInfo = _licenseInfo ?? GetLicenseInfo(daoTransaction);
            var licenseUsage = LicenseUtils.GetLicenseUsage(userPoco, excludeAndroidAgents, _daoFactory, daoTransaction);

            // DisplayLandingPage is true for a Registered license that expires within WarningDelay
            // days: a license expiring in 10 days with a delay of 30 gives true, and an already
            // expired one gives a negative span, which is also true.
            return new RegistrationInfo
            {
                SeatsQuantity = licenseInfo.Quantity,
                RegistrationLevel = (int)licenseInfo.RegistrationLevel,
                RegistrationLevelName = licenseInfo.RegistrationLevel.ToString(),
                ExpirationDate = licenseInfo.ExpirationDate,
                DisplayLandingPage = licenseInfo.RegistrationLevel == RegistrationLevel.Registered && (licenseInfo.ExpirationDate - DateTime.Today).TotalDays < WarningDelay,
                LicensedDevices = licenseUsage.ScopedLicensedDevices,
                DiscoveredAgents = licenseUsage.TotalDevices,
                TotalLicensedDevices = licenseUsage.LicensedDevices
            };
        }

        /// <summary>
        /// Must follow SetUploadedLicense because it reads the staged tuple directly. Applies the
        /// upload in the caller's transaction and returns true only when the engine accepted it and
        /// the staged file was cleared.
        /// </summary>
        public bool ApplyLicenseFile(DaoTransaction daoTransaction, out bool needLogoff)
        {
            needLogoff = false;
            var daoLicense = _daoFactory.CreateDaoLicense(daoTransaction);

            using (var md5 = MD5.Create())
            {
                var fileName = _uploadedLicense.Item1;
                var licenseFileBytes = _uploadedLicense.Item2;
                var hash = md5.ComputeHash(licenseFileBytes);
                var md5Hash = Convert.ToBase64String(hash);

                // Captured before applying so the old and new registration levels can be compared
                // afterwards.
                var oldLicenseInfo = GetLicenseInfo(daoTransaction);

                if (_licenseEngine.ApplyLicense(daoLicense, fileName, licenseFileBytes, md5Hash))
                {
                    var newLicenseInfo = GetLicenseInfo(daoTransaction);
                    _logger.Info("New license applied → force check it to release expiration lock");
                    // Recomputes the lock flag immediately instead of waiting up to an hour for
                    // the timer.
                    ForceCheckLicense(newLicenseInfo);
                    if (oldLicenseInfo == null)
                    {
                        // With no previous license, a logoff is always requested.
                        needLogoff = true;
                    }
                    else if (oldLicenseInfo.RegistrationLevel == RegistrationLevel.Expired && newLicenseInfo.RegistrationLevel > RegistrationLevel.Expired)
                    {
                        // Moving from the Expired level to a higher one upgrades the admin account
                        // and requires a logoff.
                        UpgradeFreeRegistration(daoTransaction);
                        needLogoff = true;
                    }
                    else
                    {
                        // Otherwise a logoff is needed only when the old level was at most Free
                        // and the new level's enum value is lower than the old one.
                        needLogoff = oldLicenseInfo.RegistrationLevel <= RegistrationLevel.Free && oldLicenseInfo.RegistrationLevel > newLicenseInfo.RegistrationLevel;
                    }

                    // Cleared only on success, so a rejected file stays staged and the method
                    // returns false.
                    _uploadedLicense = null;
                }
            }

            return _uploadedLicense == null;
        }

        /// <summary>
        /// Replaces any earlier staged upload; the tuple lives on the singleton, so the latest call
        /// takes effect for every caller.
        /// </summary>
        public void SetUploadedLicense(string filename, byte[] licenseFileBytes)
        {
            _uploadedLicense = new Tuple<string, byte[]>(filename, licenseFileBytes);
        }

        /// <summary>
        /// Runs the account manager's initialization, then deletes the user profile whose name is
        /// the literal that DetermineFreeLicense checks, if that profile exists.
        /// </summary>
        private void UpgradeFreeRegistration(DaoTransaction daoTransaction)
        {
            _logger.Info("Upgrade admin profile from Free to Paid");

            var daoUser = _daoFactory.CreateDaoUser(daoTransaction);
            var daoRole = _daoFactory.CreateDaoRole(daoTransaction);
            var daoProfile = _daoFactory.CreateDaoUserProfile(daoTransaction);
            var daoRule = _daoFactory.CreateDaoMonitoringRule(daoTransaction);
            var daoRecipe = _daoFactory.CreateDaoRecipe(daoTransaction);
            var daoGroup = _daoFactory.CreateDaoGroupManual(daoTransaction);

            var accountManager = new AccountManager(daoUser, daoRole, daoProfile, daoRule, daoRecipe, daoGroup);
            accountManager.CheckAndInitialize(daoTransaction);

            var userProfilePoco = daoProfile.GetByName(@"c1568b8c-ed8a-427b-93a5-6616607754ec");
            if (userProfilePoco != null)
            {
                _logger.Debug(@"Delete user profile : {0}", @"c1568b8c-ed8a-427b-93a5-6616607754ec");
                daoProfile.Delete(userProfilePoco);
            }
        }

        /// <summary>Populate the report with the licence information</summary>
        /// <param name="daoTransaction">The transaction to use</param>
        /// <param name="report">The report to populate</param>
        /// <param name="logger">A logger</param>
        public void PopulateMetricsReport(DaoTransaction daoTransaction, MetricsReport report, ILogger logger)
        {
            // Any failure is logged through the supplied logger and swallowed, and fields assigned
            // before the failure stay in the report.
            try
            {
                var daoAgent = _daoFactory.CreateDaoAgent(daoTransaction);
                report.ManagerIdentifier = _licenseEngine.GetManagerIdentifier();
                report.ManagerVersion = $"{LicenseUtils.ManagerVersion}";
                report.ServerNameIndication = DaoManagerConfiguration.GetDns();
                report.EnrolledDevices = daoAgent.CountAllEnrolledEnable();
                report.AgentsWaitingEnrollment = daoAgent.CountAllWaitingEnrollment();
                var licence = GetLicenseInfo(daoTransaction);
                // Stores the level by its enum name rather than its numeric value.
                report.RegistrationLevel = Enum.GetName(typeof(RegistrationLevel), licence.RegistrationLevel);
                report.SeatsQuantity = licence.Quantity;
                report.ExpirationDate = licence.ExpirationDate;
            }
            catch (Exception e)
            {
                logger.Error(@"Error populating metrics report with licence information", e);
            }
        }

        #endregion
    }
}
