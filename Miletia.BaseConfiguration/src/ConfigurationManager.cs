using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Security;
using Miletia.BaseConfiguration.Models;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Dao.Repository.WebManager;


namespace Miletia.BaseConfiguration
{
    /// <summary>
    /// GetAutomaticInventoryFrequency matches stored strings to these member names, so renaming a
    /// member changes which stored values are recognised. Never (0) is also the result when the
    /// feature is off or the stored value is not recognised.
    /// </summary>
    public enum AutomaticInventoryFrequency
    {
        Never = 0,
        Daily,
        Weekly,
        Monthly,
        Yearly,
        // Name of the web manager's options (Miletia.Web.Manager).
        None = Never
    }

    /// <summary>
    /// Manager Configuration.
    /// </summary>
    public class ConfigurationManager : ConfigurationBase
    {

        /// <summary>
        /// Property to configure the license name
        /// </summary>
        public const string LICENSE_NAME = "licence_name";

        /// <summary>
        /// Property to configure the certificate serial number
        /// </summary>
        public const string CERTIFICATE_SN = "certificate_serialnumber";

        /// <summary>
        /// Property to configure enabling auto enroll or not
        /// </summary>
        public const string ENROLL_AUTO = "enroll_auto";

        /// <summary>
        /// Property to configure enroll port
        /// </summary>
        public const string ENROLL_PORT = "enroll_port";

        /// <summary>
        /// Property to configure application's temporary folder
        /// </summary>
        public const string FOLDER_TMP = "folder_tmp";

        /// <summary>
        /// Property to configure pulse frequency (seconds).
        /// </summary>
        public const string PULSE_FREQUENCY = "pulse_frequency";

        /// <summary>
        /// Property to configure pulse frequency for MQTT-enabled channels (seconds).
        /// </summary>
        public const string PULSE_FREQUENCY_WITH_MQTT = "pulse_frequency_mqtt";

        /// <summary>
        /// Property to configure pulse frequency for unenrolled devices (seconds).
        /// </summary>
        public const string PULSE_FREQUENCY_UNENROLLED = "pulse_frequency_unenrolled";

        /// <summary>
        /// Property to configure pulse frequency mode
        /// </summary>
        public const string PULSE_FREQUENCY_MODE = "pulse_frequency_mode";

        /// <summary>
        /// Property to configure pulse custom
        /// </summary>
        public const string PULSE_CUSTOM = "pulse_custom";

        /// <summary>
        /// Property to configure pulse custom value
        /// </summary>
        public const string PULSE_CUSTOM_VALUE = "pulse_custom_value";

        /// <summary>
        /// Property to configure Webservice port
        /// </summary>
        public const string WEBSERVICE_PORT = "webservice_port";

        /// <summary>
        /// Property to configure hiding automatic inventory
        /// </summary>
        public const string HIDE_AUTO_INVENTORY = "hide_auto_inventory";

        /// <summary>
        /// Property to configure purge in progress state
        /// </summary>
        public const string HAS_PURGE_RUNNING = "purge_running";

        /// <summary>
        /// Property to configure purge method version
        /// </summary>
        public const string PURGE_VERSION = "purge_version";

        /// <summary>
        /// Property to configure external web address
        /// </summary>
        public const string EXTERNAL_ADDRESS = "external_address";

        /// <summary>
        /// Property to configure the limit of agent notifications that can be read without opening a ticket.
        /// </summary>
        public const string NOTIFICATION_MIX_THRESHOLD = "notification_mix_threshold";

        /// <summary>
        /// Property to configure the seatnumber in the basic mode offer
        /// </summary>
        public const string BASICMODE_SEATNUMBER = "basicmode_seatnumber";

        /// <summary>
        /// Property to allow one mac diff according to
        /// </summary>
        public const string ALLOW_ONE_MAC_DIFF = "allow_one_mac_diff";

        /// <summary>
        /// Constant to configure if the system should clean the database or not
        /// </summary>
        public const string CLEAN_ENABLED = "clean_enabled";

        /// <summary>
        /// Constant to configure the time of database cleaning
        /// </summary>
        public const string CLEAN_TIME = "clean_time";

        /// <summary>
        /// Constant to configure if the system should force the database clean or not in case of any error
        /// </summary>
        public const string CLEAN_FORCE = "clean_force";

        /// <summary>
        /// Constant to configure the max number of hours during which the database clean can lock some database rows
        /// </summary>
        public const string CLEAN_TIMEOUT_HOURS = "clean_timeout_hours";

        /// <summary>
        /// Constant to configure the number of days in the past which we keep the agent notification, after this delay the agent notification are deleted
        /// </summary>
        public const string CLEAN_NOTIFICATION_MAX_DAYS = "clean_notification_max_days";

        /// <summary>
        /// Constant to configure if the system should clean old monitoring alerts or not
        /// </summary>
        public const string CLEAN_MONITORING = "clean_monitoring";

        /// <summary>
        /// Constant to configure the number of days in the past which we keep the alert, after this delay the alerts are deleted
        /// </summary>
        public const string CLEAN_ALERT_MAX_DAYS = "clean_alert_max_days";

        /// <summary>
        /// Constant to configure if the system should clean old low level alerts or not
        /// </summary>
        public const string CLEAN_LOWLEVEL_ALERTS = "clean_lowlevel_alerts";

        /// <summary>
        /// Constant to configure if the system should clean old medium level alerts or not
        /// </summary>
        public const string CLEAN_MEDIUMLEVEL_ALERTS = "clean_mediumlevel_alerts";

        /// <summary>
        /// Constant to configure if the system should clean old high level alerts or not
        /// </summary>
        public const string CLEAN_HIGHLEVEL_ALERTS = "clean_highlevel_alerts";

        /// <summary>
        /// Constant to configure if the system should clean old alerts relative to deleted monitoring rules or not
        /// </summary>
        public const string CLEAN_DELETEDRULE_ALERTS = "clean_deletedrule_alerts";

        /// <summary>
        /// Constant to configure if the system should clean old acked alerts or not
        /// </summary>
        public const string CLEAN_ACKED_ALERTS = "clean_acked_alerts";

        /// <summary>
        /// Constant to configure if the system should clean old tasks or not
        /// </summary>
        public const string CLEAN_TASK_MAX_DAYS = "clean_task_max_days";

        /// <summary>
        /// Constant to configure if the system should clean tasks or not
        /// </summary>
        public const string CLEAN_TASKS = "clean_tasks";

        /// <summary>
        /// Constant to configure if the system should clean old hidden tasks or not
        /// </summary>
        public const string CLEAN_HIDDEN_TASKS = "clean_hidden_tasks";

        /// <summary>
        /// Constant to configure if the system should clean old acked tasks or not
        /// </summary>
        public const string CLEAN_ACKED_TASKS = "clean_acked_tasks";

        /// <summary>
        /// Constant to configure if the system should clean old ended tasks or not
        /// </summary>
        public const string CLEAN_ENDED_TASKS = "clean_ended_tasks";

        /// <summary>
        /// Constant to configure if the system should clean old not persisted tasks or not
        /// </summary>
        public const string CLEAN_NOTPERSISTED_TASKS = "clean_notpersisted_tasks";

        /// <summary>
        /// Constant to configure if the system should clean old failed tasks or not
        /// </summary>
        public const string CLEAN_FAILED_TASKS = "clean_failed_tasks";

        /// <summary>
        /// Constant to configure if the system should clean old partial failed tasks or not
        /// </summary>
        public const string CLEAN_PARTIALFAILED_TASKS = "clean_partialfailed_tasks";

        /// <summary>
        /// Constant to configure if the system should clean old stopped tasks or not
        /// </summary>
        public const string CLEAN_STOPPED_TASKS = "clean_stopped_tasks";

        /// <summary>
        /// Constant to configure if the system should clean obsolete tasks or not
        /// </summary>
        public const string CLEAN_OBSOLETE_TASKS = "clean_obsolete_tasks";

        /// <summary>
        /// Constant to configure the number of attempt for bruteforce property
        /// </summary>
        public const string BRUTEFORCE_COUNTER = "bruteforce_counter";

        /// <summary>
        /// Constant to configure the delay for bruteforce property
        /// </summary>
        public const string BRUTEFORCE_TIMER = "bruteforce_timer";

        /// <summary>
        /// Constant to configure the number of days left before actiavtion of the license limit
        /// </summary>
        public const string LICENSE_WARNING_DELAY = "license_warning_delay";

        /// <summary>
        /// Constant to configure if the system is a Saas server or not
        /// </summary>
        public const string SAAS_SERVER = "Saas_Server";

        /// <summary>
        /// Constant to configure the restart agent timeout
        /// </summary>
        public const string RESTART_AGENT_TIMEOUT = "restart_agent_timeout";

        /// <summary>
        /// Constant to configure the unique id generated for a manager
        /// </summary>
        public const string MANAGER_ID = "manager_id";

        /// <summary>
        /// Constant to configure the mqtt username
        /// </summary>
        public const string MQTT_USERNAME = "MQTT.USERNAME";

        /// <summary>
        /// Constant to configure the mqtt password
        /// </summary>
        public const string MQTT_PASSWORD = "MQTT.PASSWORD";

        /// <summary>
        /// Configuration for whether 2-factor authentication is required and thereby should be enforced
        /// </summary>
        public const string TFA_REQUIRED = "2fa_required";

        /// <summary>
        /// Constant to configure the pulse / task ratio ("This service updates the status of tasks. The maximum number of TASKS simultaneously monitored for update is equal to the result of \"PULSE_LOOP / TASK_RATIO\". If \"PULSE_TASK_RATIO\" is increased, the cycle time can also be increased but the maximum number of TASKS is reduced. If \"PULSE_TASK_RATIO\" is decreased, the cycle time must also be decreased but the maximum number of TASKS is increased.")
        /// </summary>
        public const string PULSE_TASK_RATIO = "PULSE.TASK.RATIO";

        /// <summary>
        /// Property for the email server settings
        /// </summary>
        public const string MAIL_SMTP_HOST = "MAIL.SMTP.HOST";

        /// <summary>
        /// Property for the email server settings
        /// </summary>
        public const string MAIL_SMTP_PORT = "MAIL.SMTP.PORT";

        /// <summary>
        /// Property for the email server settings
        /// </summary>
        public const string MAIL_SMTP_SSL = "MAIL.SMTP.SSL";

        /// <summary>
        /// Property for the email server settings
        /// </summary>
        public const string MAIL_SMTP_LOGIN = "MAIL.SMTP.LOGIN";

        /// <summary>
        /// Property for the email server settings, it is stored in an encrypted form.
        /// </summary>
        public const string MAIL_SMTP_PASSWORD = "MAIL.SMTP.PASSWORD";

        /// <summary>
        /// Property for the email server settings
        /// </summary>
        public const string MAIL_SMTP_TIMEOUT = "MAIL.SMTP.TIMEOUT";

        /// <summary>
        /// Property for the email server settings
        /// </summary>
        public const string MAIL_FROM = "MAIL.FROM";

        /// <summary>
        /// Property indicating whether SaaS email server should be used.
        /// </summary>
        public const string MAIL_DEFAULT_CONFIG = "MAIL.DEFAULT.CONFIG";

        /// <summary>
        /// Property for the email server settings
        /// </summary>
        public const string MAIL_TO_GROUP1_NAME = "MAIL.TO.GROUP1.NAME";

        /// <summary>
        /// Property for the email server settings
        /// </summary>
        public const string MAIL_TO_GROUP1 = "MAIL.TO.GROUP1";

        /// <summary>
        /// Property for the email server settings
        /// </summary>
        public const string MAIL_TO_GROUP2_NAME = "MAIL.TO.GROUP2.NAME";

        /// <summary>
        /// Property for the email server settings
        /// </summary>
        public const string MAIL_TO_GROUP2 = "MAIL.TO.GROUP2";

        /// <summary>
        /// Property for the email server settings
        /// </summary>
        public const string MAIL_TO_GROUP3_NAME = "MAIL.TO.GROUP3.NAME";

        /// <summary>
        /// Property for the email server settings
        /// </summary>
        public const string MAIL_TO_GROUP3 = "MAIL.TO.GROUP3";

        /// <summary>
        /// Property for the email server settings
        /// </summary>
        public const string MAIL_TO_GROUP4_NAME = "MAIL.TO.GROUP4.NAME";

        /// <summary>
        /// Property for the email server settings
        /// </summary>
        public const string MAIL_TO_GROUP4 = "MAIL.TO.GROUP4";

        /// <summary>
        /// Property for the email server settings
        /// </summary>
        public const string MAIL_TO_GROUP5_NAME = "MAIL.TO.GROUP5.NAME";

        /// <summary>
        /// Property for the email server settings
        /// </summary>
        public const string MAIL_TO_GROUP5 = "MAIL.TO.GROUP5";


        /// <summary>
        /// Property to filter users who receive scheduled system alerts
        /// </summary>
        public const string NOTIFICATION_SYSTEM_ALERT_SCHEDULE = "SYSTEM.ALERT.SCHEDULE";

        /// <summary>
        /// Constant to configure the delay of initiating the transmission of data for usage metrics
        /// </summary>
        public const string METRICS_DELAYED_START = "METRICS.DELAYED_START";

        /// <summary>
        /// The timestamp of the last metrics report
        /// </summary>
        public const string LAST_METRICS_REPORT = "METRICS.LAST_REPORT";

        /// <summary>
        /// Whether it is allowed to report metrics
        /// </summary>
        public const string ALLOW_METRICS_REPORT = "METRICS.ALLOW_REPORT";

        /// <summary>
        /// This key is seeded through DefaultConfiguration and falls under the METRICS prefix like
        /// the other metrics keys.
        /// </summary>
        public const string FALLBACK_SMTP_SERVER = "METRICS.SMTP_SERVER";

        public const string FALLBACK_SMTP_LOGIN = "METRICS.SMTP_LOGIN";

        /// <summary>
        /// The key contains "PASSWORD", so CheckConfiguration masks its value in the log. A key
        /// name without that word would be logged in clear.
        /// </summary>
        public const string FALLBACK_SMTP_PASSWORD = "METRICS.SMTP_PASSWORD";

        #region App Settings

        /// <summary>
        /// Section WebManager in AppSettings ConfigFile
        /// </summary>
        public const string DEVICESLIST_SHOWEXAMPLES = "DEVICESLIST.SHOWEXEMPLES";

        /// <summary>
        /// Constant to configure if the automatic inventory is enabled or not
        /// </summary>
        public const string AUTO_INVENTORY_ENABLE = "AUTOINVENTORY.ENABLE";

        /// <summary>
        /// Constant to configure the frequency used for the automatic inventory.
        /// </summary>
        public const string AUTO_INVENTORY_FREQUENCY = "AUTOINVENTORY.FREQUENCY";

        /// <summary>
        /// Constant to configure whether the noVNC app should update itself
        /// </summary>
        public const string AUTOMATIC_UPDATE_VNC_ENABLED = "AUTOMATIC_UPDATE_VNC";

        #endregion

        /// <summary>
        /// Key of the database parameter "GLOBAL.INSTALLATION_TYPE" that indicates what type of customers (self-customer or MSP) has this installation.
        /// </summary>
        public const string DBCONFIG_INSTALLATION_TYPE = "GLOBAL.INSTALLATION_TYPE";

        /// <summary>
        /// Key of the database parameter "QUICK_REPORT.DEVICE_ADMINISTRATORS_FILTER".
        /// Value is a JSON-encoded array of DeviceAdministratorsFilter objects. Each object must have two members: Name (STRING identifying the filter) and Icon (Android icon STRING identifier).
        /// If a device has any device administrator whose package name contains the Name of any filter in this list, then the returned information includes the URL of corresponding Icon.
        /// </summary>
        public const string QUICK_REPORT_DEVICE_ADMINISTRATORS_FILTERS = "QUICK_REPORT.DEVICE_ADMINISTRATORS_FILTER";

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="applicationManager"></param>
        public ConfigurationManager(IApplicationManager applicationManager)
            : base(applicationManager)
        {
        }

        #endregion

        /// <summary>
        /// Gets the App settings config file.
        /// </summary>
        public static NameValueCollection AppSettings
        {
            // This reads the application configuration file, not the database. The GetConfig
            // methods of the base class read the database.
            get { return System.Configuration.ConfigurationManager.AppSettings; }
        }

        /// <summary>
        /// Gets the encrypted fallback password of the metrics SMTP server.
        /// </summary>
        private static SecureString FallbackEncryptedPassword
        {
            // Each get builds a new instance and makes it read-only, so a holder cannot append to
            // the one it received.
            get
            {
                var characters = "ENCRYPTED_PASSWORD_PLACEHOLDER".ToCharArray();

                var result = new SecureString();
                foreach (var c in characters)
                {
                    result.AppendChar(c);
                }
                result.MakeReadOnly();
                return result;
            }
        }

        #region Properties

        /// <summary>
        /// Default configuration
        /// </summary>
        protected override IDictionary<string, object> DefaultConfiguration
        {
            // This dictionary is rebuilt on every access, and CheckConfiguration reads it once for
            // the keys and again for each key's value. Work done here, such as the GUID and the
            // password conversion, therefore runs many times per check.
            get
            {
                // MANAGER_ID gets a new GUID on every build but is stored only when the key has no
                // value, so an existing id survives later checks. ALLOW_METRICS_REPORT is null,
                // and NeedSaveDefaultValue never stores a null default. The pulse values are in
                // seconds: 300 is 5 min, 14400 is 4 h and 120 is 2 min. $"{true}" yields "True".
                return new Dictionary<string, object>
                {
                    { ConfigurationManager.ENROLL_AUTO, "False" },
                    { ConfigurationManager.ENROLL_PORT, "9999" },
                    { ConfigurationManager.FOLDER_TMP, "Temp" },
                    { ConfigurationManager.CERTIFICATE_SN, string.Empty },
                    { ConfigurationManager.WEBSERVICE_PORT, string.Empty },
                    { ConfigurationManager.HIDE_AUTO_INVENTORY, "1" },
                    { ConfigurationManager.PURGE_VERSION, "V1" },
                    { ConfigurationManager.PULSE_TASK_RATIO, "6" },
                    { ConfigurationManager.NOTIFICATION_MIX_THRESHOLD, "20" },

                    { ConfigurationManager.MAIL_SMTP_HOST, "" },
                    { ConfigurationManager.MAIL_SMTP_PORT, "465" },
                    { ConfigurationManager.MAIL_SMTP_SSL, "True" },
                    { ConfigurationManager.MAIL_SMTP_LOGIN, "" },
                    { ConfigurationManager.MAIL_SMTP_PASSWORD, "" },
                    { ConfigurationManager.MAIL_SMTP_TIMEOUT, "10000" },
                    { ConfigurationManager.MAIL_FROM, "manager@localhost" },
                    { ConfigurationManager.MAIL_DEFAULT_CONFIG, "false" },

                    { ConfigurationManager.DEVICESLIST_SHOWEXAMPLES, "True" },
                    { ConfigurationManager.PULSE_FREQUENCY, "300" },
                    { ConfigurationManager.PULSE_FREQUENCY_WITH_MQTT, "14400" },
                    { ConfigurationManager.PULSE_FREQUENCY_MODE, "0" },
                    { ConfigurationManager.PULSE_CUSTOM, "0" },
                    { ConfigurationManager.PULSE_CUSTOM_VALUE, "300" },
                    { ConfigurationManager.PULSE_FREQUENCY_UNENROLLED, "120" },
                    { ConfigurationManager.AUTO_INVENTORY_ENABLE, "True" },
                    { ConfigurationManager.AUTO_INVENTORY_FREQUENCY, AutomaticInventoryFrequency.Daily },
                    { ConfigurationManager.MAIL_TO_GROUP1_NAME, "group1" },
                    { ConfigurationManager.MAIL_TO_GROUP2_NAME, "group2" },
                    { ConfigurationManager.MAIL_TO_GROUP3_NAME, "group3" },
                    { ConfigurationManager.MAIL_TO_GROUP4_NAME, "group4" },
                    { ConfigurationManager.MAIL_TO_GROUP5_NAME, "group5" },
                    { ConfigurationManager.EXTERNAL_ADDRESS, "localhost" },
                    { ConfigurationManager.BASICMODE_SEATNUMBER, "1000" },

                    { ConfigurationManager.ALLOW_ONE_MAC_DIFF, "false" },

                    { ConfigurationManager.CLEAN_ENABLED, $"{true}" },
                    { ConfigurationManager.CLEAN_TIME, "00:00" },
                    { ConfigurationManager.CLEAN_FORCE, "false" },
                    { ConfigurationManager.CLEAN_TIMEOUT_HOURS, "4" },
                    { ConfigurationManager.CLEAN_NOTIFICATION_MAX_DAYS, "30" },

                    { ConfigurationManager.CLEAN_MONITORING, $"{true}" },
                    { ConfigurationManager.CLEAN_ALERT_MAX_DAYS, "90" },
                    { ConfigurationManager.CLEAN_LOWLEVEL_ALERTS, $"{true}" },
                    { ConfigurationManager.CLEAN_MEDIUMLEVEL_ALERTS, $"{true}" },
                    { ConfigurationManager.CLEAN_HIGHLEVEL_ALERTS, $"{true}" },
                    { ConfigurationManager.CLEAN_DELETEDRULE_ALERTS, $"{true}" },
                    { ConfigurationManager.CLEAN_ACKED_ALERTS, $"{true}" },

                    { ConfigurationManager.CLEAN_TASKS, $"{true}" },
                    { ConfigurationManager.CLEAN_TASK_MAX_DAYS, "90" },
                    { ConfigurationManager.CLEAN_HIDDEN_TASKS, $"{true}" },
                    { ConfigurationManager.CLEAN_ACKED_TASKS, $"{true}" },
                    { ConfigurationManager.CLEAN_ENDED_TASKS, $"{true}" },
                    { ConfigurationManager.CLEAN_NOTPERSISTED_TASKS, $"{true}" },
                    { ConfigurationManager.CLEAN_FAILED_TASKS, $"{true}" },
                    { ConfigurationManager.CLEAN_PARTIALFAILED_TASKS, $"{true}" },
                    { ConfigurationManager.CLEAN_STOPPED_TASKS, $"{true}" },
                    { ConfigurationManager.CLEAN_OBSOLETE_TASKS, $"{true}" },
                    { ConfigurationManager.BRUTEFORCE_COUNTER, "3" },
                    { ConfigurationManager.BRUTEFORCE_TIMER, "15" },

                    { ConfigurationManager.LICENSE_WARNING_DELAY, "30" },

                    { ConfigurationManager.SAAS_SERVER, "false" },
                    
                    { ConfigurationManager.RESTART_AGENT_TIMEOUT, 2 },

                    { ConfigurationManager.MANAGER_ID, Guid.NewGuid().ToString() },
                    { ConfigurationManager.AUTOMATIC_UPDATE_VNC_ENABLED, true },
                    { ConfigurationManager.MQTT_USERNAME, string.Empty },
                    { ConfigurationManager.MQTT_PASSWORD, string.Empty },
                    { ConfigurationManager.DBCONFIG_INSTALLATION_TYPE, InstallationType.EndUser },
                    { ConfigurationManager.TFA_REQUIRED, "True" },
                    { ConfigurationManager.QUICK_REPORT_DEVICE_ADMINISTRATORS_FILTERS, "[]" },

                    { ConfigurationManager.ALLOW_METRICS_REPORT, null},
                    { ConfigurationManager.FALLBACK_SMTP_SERVER, "smtp.ionos.fr" },
                    { ConfigurationManager.FALLBACK_SMTP_LOGIN, "metrics@vendor.example" },
                    { ConfigurationManager.FALLBACK_SMTP_PASSWORD, Common.Utils.Utils.ToPlainText(FallbackEncryptedPassword) }
                };
            }
        }

        #endregion

        /// <summary>
        /// Gets whether the agents on all new enrollments must be automatically configured to allow 1 MAC address to differ from the MAC addresses that were registered previously.
        /// Note that this property is not called for enrollments that are processed via MQTT.
        /// </summary>
        /// <returns></returns>
        public static bool OneMacDiffIsAllowed()
        {
            // The fallback false matches the seeded default "false". Keep the two equal when
            // changing either.
            var result = false;
            DaoManagerConfiguration.GetConfig(ConfigurationManager.ALLOW_ONE_MAC_DIFF, out result, value => false);
            Logger.GetLogger().Debug("OneMacDiffIsAllowed ? => {0}", result);
            return result;
        }

        /// <summary>
        /// Gets whether 
        /// - the manager is deployed in a hosted server farm and
        /// - the Miletia.SaasSrv service is running and
        /// - it manages the database parameters related to the sending of emails.
        /// </summary>
        /// <returns></returns>
        public static bool IsSaasServer()
        {
            // The fallback false matches the seeded SAAS_SERVER default "false".
            var result = false;
            DaoManagerConfiguration.GetConfig(ConfigurationManager.SAAS_SERVER, out result, value => false);
            Logger.GetLogger().Debug("IsSaasServer ? => {0}", result);
            return result;
        }

        /// <summary>
        /// All three conditions must hold. Short-circuiting means GetConfig&lt;bool&gt; runs only
        /// on a SaaS server, and there it throws if MAIL_DEFAULT_CONFIG has no stored value or is
        /// not a boolean string.
        /// </summary>
        public static bool UseSaasSmtpConfig()
        {
            var result = IsSaasServer() && GetConfig<bool>(ConfigurationManager.MAIL_DEFAULT_CONFIG) && IsSaasSmtpConfigured();
            Logger.GetLogger().Debug("UseSaasSmtpConfig ? => {0}", result);
            return result;
        }

        /// <summary>
        /// Gets whether two-factor authentication is required.
        /// </summary>
        /// <returns></returns>
        public static bool Is2FaRequired()
        {
            // The fallback true matches the seeded default "True", so 2FA stays required unless
            // the setting reads as false.
            var result = false;
            DaoManagerConfiguration.GetConfig(ConfigurationManager.TFA_REQUIRED, out result, value => true);
            Logger.GetLogger().Debug("Is2FaRequired ? => {0}", result);
            return result;
        }

        /// <summary>
        /// Indicates whether the manager is considered configured to use the email sending settings of a hosted server farm instead of these settings defined in the database.
        /// </summary>
        /// <returns></returns>
        private static bool IsSaasSmtpConfigured()
        {
            // Every SaasSMTP* setting except SaasSMTPFrom must be present. Port and timeout must
            // parse as int, and SSL must parse as a bool word ("true" or "False"; "1" fails). A
            // missing appSettings key reads as null and fails its check.
            var result = !string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["SaasSMTPHost"]) &&
                         int.TryParse(System.Configuration.ConfigurationManager.AppSettings["SaasSMTPPort"], out var _) &&
                         bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["SaasSMTPSsl"], out var _) &&
                         int.TryParse(System.Configuration.ConfigurationManager.AppSettings["SaasSMTPTimeout"], out var _) &&
                         !string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["SaasSMTPLogin"]) &&
                         !string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["SaasSMTPPassword"]);
            Logger.GetLogger().Debug("IsSaasSmtpConfigured ? => {0}", result);
            return result;
        }

        /// <summary>
        /// Gets the regular pulse frequency for the specified version of the device agent.
        /// </summary>
        /// <param name="deviceAgentVersion">The device agent version.</param>
        /// <returns>
        /// The regular pulse frequency (delay of wait, in seconds) for polling the inbox.
        /// </returns>
        public static int GetPulseFrequency(string deviceAgentVersion)
        {
            // The parsed version is discarded. Use the overload with the out parameter when the
            // caller needs it.
            return GetPulseFrequency(deviceAgentVersion, out _);
        }

        /// <summary>
        /// Gets the regular pulse frequency for the specified version of the device agent.
        /// </summary>
        /// <param name="deviceAgentVersion">The device agent version.</param>
        /// <param name="version">The device agent version.</param>
        /// <returns>
        /// The regular pulse frequency (delay of wait, in seconds) for polling the inbox.
        /// </returns>
        public static int GetPulseFrequency(string deviceAgentVersion, out Version version)
        {
            // Returns 0 when the string does not parse, for example null, empty or "abc". On
            // failure, version is null.
            var result = 0;
            if (Version.TryParse(deviceAgentVersion, out version))
            {
                result = GetPulseFrequency(version);
            }
            return result;
        }

        /// <summary>
        /// Gets the regular pulse frequency for the specified version of the device agent.
        /// </summary>
        /// <param name="version">The device agent version.</param>
        /// <returns>
        /// The regular pulse frequency (delay of wait, in seconds) for polling the inbox.
        /// </returns>
        public static int GetPulseFrequency(Version version)
        {
            // Check if the version supports the pulse frequency property (first introduced in version "2.6.1.0")
            var result = 0;
            if (version != null && version.CompareTo(new Version(2, 6, 1, 0)) >= 0)
            {
                // Stored frequency is used
                DaoManagerConfiguration.GetConfig(PULSE_FREQUENCY, out result, value => 300);
            }
            return result;
        }

        /// <summary>
        /// Gets the regular WebSocket pulse frequency for the specified version of the device agent.
        /// </summary>
        /// <param name="deviceAgentVersion">The device agent version.</param>
        /// <param name="version">The device agent version as a parsed object, if needed for further use.</param>
        /// <returns>
        /// The regular pulse frequency (delay of wait, in seconds) for polling the inbox.
        /// </returns>
        public static int GetPulseFrequencyWithMqtt(string deviceAgentVersion, out Version version)
        {
            // Check if the version supports the pulse frequency property
            var result = 0;
            // Same threshold as GetPulseFrequency, so "2.6.1" without a revision also yields 0.
            // The fallback 14400 s (4 h) matches the seeded default.
            if (Version.TryParse(deviceAgentVersion, out version) && version != null && version.CompareTo(new Version(2, 6, 1, 0)) >= 0)
            {
                // Stored frequency is used
                DaoManagerConfiguration.GetConfig(PULSE_FREQUENCY_WITH_MQTT, out result, value => 14400);
            }
            return result;
        }

        /// <summary>
        /// Gets the regular pulse frequency for management channel in untrusted mode.
        /// </summary>
        /// <returns>
        /// The regular pulse frequency (delay of wait, in seconds) for polling the inbox.
        /// </returns>
        public static int GetPulseFrequencyUnenrolled()
        {
            // No version check applies here; every caller gets the stored value or the fallback
            // 120 s, which matches the seeded default.
            var result = default(int);
            DaoManagerConfiguration.GetConfig(ConfigurationManager.PULSE_FREQUENCY_UNENROLLED, out result, value => 120);
            return result;
        }

        /// <summary>
        /// Gets the frequency to be used for the automatic inventory.
        /// </summary>
        /// <returns></returns>
        public static AutomaticInventoryFrequency GetAutomaticInventoryFrequency()
        {
            // Never is returned when the feature is disabled, when the enable flag cannot be read,
            // or when the stored frequency matches neither a member name nor a lowercase form.
            var result = AutomaticInventoryFrequency.Never;

            if (DaoManagerConfiguration.GetConfig(ConfigurationManager.AUTO_INVENTORY_ENABLE, out bool enabled, false) && enabled)
            {
                // freq may be null. Enum.TryParse then fails and the switch matches nothing, so
                // the result stays Never. Numeric strings also parse: "2" gives Weekly, and "9"
                // gives an unnamed value outside the members.
                var freq = DaoManagerConfiguration.GetConfig(ConfigurationManager.AUTO_INVENTORY_FREQUENCY);
                // Try to treat it as is.
                if (!Enum.TryParse(freq, out result))
                {
                    // The older settings are sometimes in lowercase, try to handle them just in case
                    switch (freq)
                    {
                        // A failed Enum.TryParse has already reset result to Never (0), so a
                        // string matching no case here also yields Never.
                        case "daily":
                            result = AutomaticInventoryFrequency.Daily;
                            break;
                        case "weekly":
                            result = AutomaticInventoryFrequency.Weekly;
                            break;
                        case "monthly":
                            result = AutomaticInventoryFrequency.Monthly;
                            break;
                        case "yearly":
                            result = AutomaticInventoryFrequency.Yearly;
                            break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// SaaS values are used only on a SaaS server whose trimmed MAIL_DEFAULT_CONFIG parses as
        /// true. A missing or unparsable flag selects the database settings. Unlike
        /// UseSaasSmtpConfig, this does not require the appSettings values to be complete.
        /// </summary>
        public static SmtpConfiguration GetSmtpConfiguration()
        {
            return IsSaasServer() && bool.TryParse(GetConfig(MAIL_DEFAULT_CONFIG)?.Trim(), out var useDefault) && useDefault ? GetSaasSmtpConfiguration() : GetDatabaseSmtpConfiguration();
        }

        private static SmtpConfiguration GetSaasSmtpConfiguration()
        {
            // A missing or unparsable value leaves its default: port 0, SSL false, timeout 0. A
            // port above 65535 also gives 0 because it does not fit a ushort. Sender comes from
            // SaasSMTPFrom, which IsSaasSmtpConfigured does not check, so it may be null.
            ushort.TryParse(System.Configuration.ConfigurationManager.AppSettings["SaasSMTPPort"]?.Trim(), out var port);
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["SaasSMTPSsl"]?.Trim(), out var ssl);
            uint.TryParse(System.Configuration.ConfigurationManager.AppSettings["SaasSMTPTimeout"]?.Trim(), out var timeout);
            // The password is passed on as stored, without decrypting it.
            return new SmtpConfiguration
            {
                Host = System.Configuration.ConfigurationManager.AppSettings["SaasSMTPHost"]?.Trim(),
                Port = port,
                UseSsl = ssl,
                Login = System.Configuration.ConfigurationManager.AppSettings["SaasSMTPLogin"]?.Trim(),
                EncryptedPassword = System.Configuration.ConfigurationManager.AppSettings["SaasSMTPPassword"]?.Trim(),
                Timeout = timeout,
                Sender = System.Configuration.ConfigurationManager.AppSettings["SaasSMTPFrom"]?.Trim()
            };
        }

        /// <summary>
        /// Each call reads seven keys from the database. The password is returned in its stored
        /// encrypted form.
        /// </summary>
        private static SmtpConfiguration GetDatabaseSmtpConfiguration()
        {
            // With the seeded defaults, port "465" gives 465, SSL "True" gives true and timeout
            // "10000" gives 10000. Unparsable values give 0 or false.
            ushort.TryParse(GetConfig(MAIL_SMTP_PORT)?.Trim(), out var port);
            bool.TryParse(GetConfig(MAIL_SMTP_SSL)?.Trim(), out var ssl);
            uint.TryParse(GetConfig(MAIL_SMTP_TIMEOUT)?.Trim(), out var timeout);
            return new SmtpConfiguration
            {
                Host = GetConfig(MAIL_SMTP_HOST)?.Trim(),
                Port = port,
                UseSsl = ssl,
                Login = GetConfig(MAIL_SMTP_LOGIN)?.Trim(),
                EncryptedPassword = GetConfig(MAIL_SMTP_PASSWORD)?.Trim(),
                Timeout = timeout,
                Sender = GetConfig(MAIL_FROM)?.Trim()
            };
        }
    }
}
