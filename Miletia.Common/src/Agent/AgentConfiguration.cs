/*
 * Loads the agent's settings from Miletia.config into typed properties and writes single settings
 * back to that file, keeping Miletia.config.bak as a one-copy fallback. LoadConfiguration builds
 * the object and runs InitConfiguration, which first calls LoadConfigurationFile: that file is
 * checked for the required keys, restored from the backup when it is absent, unreadable or
 * incomplete, read into the cached appSettings collection, and then copied over the backup. Each
 * property is then filled by GetValue, which reads that cached collection and falls back to a
 * per-key default when a value is missing or does not parse. Later changes go through
 * UpdateConfiguration, which maps an enum member to a key name, checks the value's type, saves it
 * through SetConfigurationValue and mirrors it in the property. Backup, restore, check, load and
 * single-value writes all take one shared lock object.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Miletia.Common.Agent.Groups;
using Miletia.Common.Logging;
using Miletia.Common.Utils;

namespace Miletia.Common.Agent
{
    /// <summary>
    /// Fields marked NonSerialized are left out of serialization, so a deserialized copy carries
    /// the property values but not the cached settings collection, the logger or the lock object
    /// that the file methods rely on.
    /// </summary>
    [Serializable]
    public class AgentConfiguration : AgentConfigurationBase, IAgentConfiguration
    {
        /// <summary>
        /// Both file names are relative, so File, FileInfo and the mapped configuration resolve
        /// them against the process's current directory at the moment of each call. If
        /// Environment.CurrentDirectory changes after loading, later writes, checks and backups act
        /// on files in the new folder.
        /// </summary>
        private const string ConfigFileName = "Miletia.config";
        /// <summary>
        /// Only one generation of backup exists: BackupConfigurationFile overwrites it with the
        /// live file after a successful load, and RestoreConfigurationFile copies it back over
        /// Miletia.config whenever the live file fails the check.
        /// </summary>
        private const string BackupFileName = "Miletia.config.bak";
        //Default value
        private const int SYNCHRONISATION_PORT_DEFAULT = 7270;
        private const int ENLISTMENT_PORT_DEFAULT = 9999;
        private const string LOCAL_FOLDER_PATH_DEFAULT = "Repository";
        private const string PARAM_PATH_DEFAULT = "ParamMileTia";
        private const string CONNECTIONS_PATH_DEFAULT = "Connections";
        private const string MONITORING_RULES_PATH_DEFAULT = "MonitoringRules";
        private const string MANAGER_URL_LOCAL_DEFAULT = "http://localhost";
        private const int MANAGER_URL_PORT_DEFAULT = 80;
        private const int PULSE_DELAY_DEFAULT = 30;
        /// <summary>
        /// InitConfiguration and the PULSE_DELAY_KEY case of UpdateConfiguration both raise
        /// PulseDelay to this floor, but the text written to the file is the caller's raw value, so
        /// a stored 10 is kept in the file and reads back as 30 on every load.
        /// </summary>
        private const int PULSE_DELAY_MIN = 30; // =>30s.
        /// <summary>
        /// Serves as the default for both HelloSleepMin and HelloSleepMax. No floor or ordering is
        /// enforced on either, so any integer in the file is used as read.
        /// </summary>
        private const int HELLO_SLEEP_MIN = 15000;
        /// <summary>
        /// Returned for ImageVersion and ProfilVersion when the key has no value. IMAGE_VERSION_KEY
        /// is required, so a live file lacking it is replaced from the backup first; this default
        /// is then reached for ImageVersion only when the restored copy lacks the key as well.
        /// </summary>
        private const string VERSION_DEFAULT = "0.0.0.1";
        /// <summary>
        /// SetManagerUrl appends this to the stored manager URL when the key is absent, and the
        /// MANAGER_HANDLER_PATH_KEY case of UpdateConfiguration falls back to it for any value that
        /// is not a string.
        /// </summary>
        private const string MANAGER_HANDLER_PATH_DEFAULT = "Handler.ashx";
        private const string DNS_NAME_DEFAULT = "manager";
        private const string IDENTIFIER_MODE_DEFAULT = "SID";
        private const string LAST_IDENTITY_DEFAULT = "";

        //Name attribute of the key
        private const string SYNCHRONISATION_PORT_KEY = "Miletia.Synchronisation.Port";
        private const string ENLISTMENT_PORT_KEY = "Miletia.Enlistment.Port";
        // ReSharper disable once InconsistentNaming
        private const string PULSE_DELAY_KEY = "Miletia.Pulse.Delay";
        /// <summary>
        /// One of the required keys checked by CheckConfigurationFile. Its value may contain the
        /// token {HTTP_PORT}, which SetManagerUrl replaces with 80 before adding the slash and the
        /// handler path.
        /// </summary>
        private const string MANAGER_URL_KEY = "Communication.Url";
        /// <summary>
        /// Like every bool key here, its value goes through bool.Parse, which accepts true or false
        /// in any letter case with surrounding spaces; anything else, such as 1 or yes, makes
        /// GetValue return the default given for that key.
        /// </summary>
        private const string SYNCHRONISATION_ENABLED_KEY = "Miletia.Synchronisation.Activate";
        private const string ENLISTMENT_ENABLED_KEY = "Miletia.Enlistment.Enabled";
        // ReSharper disable once InconsistentNaming
        private const string PULSE_ENABLED_KEY = "Miletia.Pulse.Enabled";
        private const string SCRIPT_PATH_KEY = "Miletia.Path.Script";
        private const string PARAM_PATH_KEY = "Miletia.Path.Param";
        private const string CONNECTIONS_PATH_KEY = "Miletia.Path.Connections";
        private const string MONITORING_RULES_PATH_KEY = "Miletia.Path.MonitoringRules";
        private const string LOCAL_FOLDER_PATH_KEY = "Miletia.Path.LocalFolder";
        private const string IMAGE_VERSION_KEY = "Miletia.Image.Version";
        private const string PROFIL_VERSION_KEY = "Miletia.Profil.Version";
        private const string FTP_FILE_INFO_KEY = "Ftp.FileInfo";
        private const string FTP_UPDATE_ENABLED_KEY = "Ftp.UpdateAuto.Enabled";
        private const string FTP_ADDRESS = "Ftp.Address";
        private const string FTP_PORT = "Ftp.Port";
        private const string FTP_LOGIN = "Ftp.Login";
        private const string FTP_PASSWORD = "Ftp.Password";
        private const string FTP_PATH = "Ftp.Path";
        private const string VNC_PROMPT_KEY = "Vnc.PromptUser";
        /// <summary>
        /// Not a stored key. GetConfigurationKey returns it for AgentConfigurationKey.Tags, and
        /// UpdateConfiguration then writes the separate Tag.N, TagAuto.N and TagAutoCommand.N keys
        /// one by one; RefreshTags never reads this name.
        /// </summary>
        private const string TAG_KEY = "Miletia.Tag";
        private const string TAG_1_KEY = "Miletia.Tag.1";
        private const string TAG_2_KEY = "Miletia.Tag.2";
        private const string TAG_3_KEY = "Miletia.Tag.3";
        private const string TAG_4_KEY = "Miletia.Tag.4";
        private const string TAG_5_KEY = "Miletia.Tag.5";
        /// <summary>
        /// Each TagAuto.N key pairs with the TagAutoCommand.N key of the same N. RefreshTags reads
        /// them into TagAutoN and TagAutoNCmd, and the Tags case of UpdateConfiguration writes each
        /// of the two only when its own member is non-null.
        /// </summary>
        private const string TAG_AUTO1_KEY = "Miletia.TagAuto.1";
        private const string TAG_AUTO1COMMAND_KEY = "Miletia.TagAutoCommand.1";
        private const string TAG_AUTO2_KEY = "Miletia.TagAuto.2";
        private const string TAG_AUTO2COMMAND_KEY = "Miletia.TagAutoCommand.2";
        private const string TAG_AUTO3_KEY = "Miletia.TagAuto.3";
        private const string TAG_AUTO3COMMAND_KEY = "Miletia.TagAutoCommand.3";
        private const string TAG_AUTO4_KEY = "Miletia.TagAuto.4";
        private const string TAG_AUTO4COMMAND_KEY = "Miletia.TagAutoCommand.4";
        private const string TAG_AUTO5_KEY = "Miletia.TagAuto.5";
        private const string TAG_AUTO5COMMAND_KEY = "Miletia.TagAutoCommand.5";
        /// <summary>
        /// These six FBWF and UWF values are kept as raw strings. No number parsing or range check
        /// happens in this class, and a missing key gives an empty string rather than a number.
        /// </summary>
        private const string FBWF_LOWMEMORYWARNING = "Fbwf.LowMemoryWarning";
        private const string FBWF_LOWMEMORYCRITICAL = "Fbwf.LowMemoryCritical";
        private const string FBWF_TIMEBEFOREREBOOT = "Fbwf.TimeBeforeReboot";
        private const string UWF_LOWMEMORYWARNING = "Uwf.LowMemoryWarning";
        private const string UWF_LOWMEMORYCRITICAL = "Uwf.LowMemoryCritical";
        private const string UWF_TIMEBEFOREREBOOT = "Uwf.TimeBeforeReboot";
        private const string INVENTORY_ENABLED_KEY = "Inventory.Enabled";
        private const string HELLO_SLEEP_MIN_KEY = "Hello.Sleep.Min";
        private const string HELLO_SLEEP_MAX_KEY = "Hello.Sleep.Max";
        private const string MANAGER_HANDLER_PATH_KEY = "Communication.Url.Handler";  
        /// <summary>
        /// A required key. Besides feeding IsEnrolled, it gates FindAndApplyCustomSetup, which
        /// skips setup.dat once this value reads true.
        /// </summary>
        private const string IS_ENROLLED_KEY = "Miletia.Is.Enrolled";
        private const string DNS_NAME_ENABLED_KEY = "Miletia.Dns.Name.Enabled";
        private const string DNS_NAME_KEY = "Miletia.Dns.Name";
        /// <summary>
        /// The four direct transfer limits are read with GetValue&lt;int&gt;, so a missing or
        /// non-numeric entry becomes 0, and UpdateConfiguration accepts only a boxed int for them;
        /// a long or a numeric string is ignored.
        /// </summary>
        private const string FILE_TRANSFER_DIRECT_SPEED_UPLOAD_LIMIT_KEY = "FileTransfer.Direct.Speed.UploadLimit";
        private const string FILE_TRANSFER_DIRECT_SPEED_DOWNLOAD_LIMIT_KEY = "FileTransfer.Direct.Speed.DownloadLimit";
        private const string FILE_TRANSFER_DIRECT_GLOBAL_SPEED_UPLOAD_LIMIT_KEY = "FileTransfer.Direct.Global.Speed.UploadLimit";
        private const string FILE_TRANSFER_DIRECT_GLOBAL_SPEED_DOWNLOAD_LIMIT_KEY = "FileTransfer.Direct.Global.Speed.DownloadLimit";
        private const string PROXY_URL = "Proxy.Url";
        private const string PROXY_LOGIN = "Proxy.Login";
        private const string PROXY_PASSWORD = "Proxy.Password";
        private const string IDENTIFIER_MODE = "Identifier.Mode";
        private const string LAST_IDENTITY_KEY = "Agent.Last.Identity";
        /// <summary>
        /// Read with Guid.Parse, which accepts the usual Guid text layouts with or without braces
        /// or hyphens. An entry that fails to parse reads back as Guid.Empty, the same as no entry.
        /// </summary>
        private const string REMOTE_IDENTIFIER = "Remote.Identifier";
        private const int FILE_TRANSFER_DIRECT_GLOBAL_SPEED_UPLOAD_LIMIT_DEFAULT = 0;
        private const int FILE_TRANSFER_DIRECT_GLOBAL_SPEED_DOWNLOAD_LIMIT_DEFAULT = 0;
        private const int FILE_TRANSFER_DIRECT_SPEED_UPLOAD_LIMIT_DEFAULT = 0;
        private const string FILE_TRANSFER_DISTRIBUTED_ENABLED_KEY = "FileTransfer.Distributed.Enabled";
        private const string FILE_TRANSFER_DISTRIBUTED_PORT_KEY = "FileTransfer.Distributed.Port";
        private const string FILE_TRANSFER_DISTRIBUTED_GLOBAL_SPEED_UPLOAD_LIMIT_KEY = "FileTransfer.Distributed.Global.Speed.UploadLimit";
        private const string FILE_TRANSFER_DISTRIBUTED_GLOBAL_SPEED_DOWNLOAD_LIMIT_KEY = "FileTransfer.Distributed.Global.Speed.DownloadLimit";
        // The port the distributed engines name as theirs (their PORT constant).
        private const int FILE_TRANSFER_DISTRIBUTED_PORT_DEFAULT = 8080;
        private const string WEB_AGENT_PORT_KEY = "Miletia.WebAgent.Port";
        // Next to the distributed engine's port, which it must not share.
        private const int WEB_AGENT_PORT_DEFAULT = 8081;
        private const int FILE_TRANSFER_DIRECT_SPEED_DOWNLOAD_LIMIT_DEFAULT = 0;
        /// <summary>
        /// These three exclude lists stay single raw strings; this class does not split or trim
        /// them, and each defaults to an empty string.
        /// </summary>
        private const string MONITORING_SERVICES_RUNNING_EXCLUDE = "Monitoring.Services.Running.Exclude";
        private const string MONITORING_APPLICATIONS_RUNNING_EXCLUDE = "Monitoring.Applications.Running.Exclude";
        private const string MONITORING_APPLICATIONS_INSTALLED_EXCLUDE = "Monitoring.Applications.Installed.Exclude";
        /// <summary>
        /// Resolved like ParamPath: an explicit value wins, otherwise a Plugins folder is built
        /// beside the current directory, under its parent, and then separators are normalized by
        /// GetPath.
        /// </summary>
        private const string PLUGIN_PATH_KEY = "Plugins.Path";
        private const string PLUGIN_PATH_DEFAULT = "Plugins";
        private const string FIREWALL_HASH_KEY = "Firewall.Hash";
        private const string FIREWALL_HASH_DEFAULT = "";
        //Configuration
        [NonSerialized]
        private System.Configuration.KeyValueConfigurationCollection configurationCollection = null;

        /// <summary>
        /// Properties with a private setter change only through InitConfiguration or
        /// UpdateConfiguration. Those with a public setter can also be assigned by callers, which
        /// alters the in-memory value only and leaves Miletia.config as it was.
        /// </summary>
        public bool SynchronisationEnabled { get; private set; }
        public bool EnlistmentEnabled { get; private set; }
        public bool PulseEnabled { get; set; }
        public string ParamPath { get; private set; }
        public string LocalFolderPath { get; private set; }
        /// <summary>
        /// Never read from the file: no key exists for it, and InitConfiguration sets it to true on
        /// every load.
        /// </summary>
        public bool TrayEnabled { get; set; }
        /// <summary>
        /// The full handler address, that is the manager base URL joined with ManagerHandlerPath.
        /// SetManagerUrl sets it at load, UpdateManagerUrl and the MANAGER_URL_KEY case set it
        /// later, and it stays null when the stored URL never parses as an absolute URI.
        /// </summary>
        public Uri ManagerHandlerURL { get; set; }
        public string ManagerHandlerPath { get; set; }
        public string MiletiaConnectionFolder { get; private set; }
        public string MiletiaMonitoringRulesFolder { get; private set; }
        public string ImageVersion { get; private set; }
        public string ProfilVersion { get; private set; }
        public string FtpFileInfo { get; private set; }
        public string FtpAddress { get; private set; }
        public string FtpPort { get; private set; }
        public string FtpLogin { get; private set; }
        public string FtpPassword { get; private set; }
        public string FtpPath { get; private set; }
        // ReSharper disable once InconsistentNaming
        public string FbwfLowMemoryWarning { get; private set; }
        // ReSharper disable once InconsistentNaming
        public string FbwfLowMemoryCritical { get; private set; }
        // ReSharper disable once InconsistentNaming
        public string FbwfTimeBeforeReboot { get; private set; }
        // ReSharper disable once InconsistentNaming
        public string UwfLowMemoryWarning { get; private set; }
        // ReSharper disable once InconsistentNaming
        public string UwfLowMemoryCritical { get; private set; }
        // ReSharper disable once InconsistentNaming
        public string UwfTimeBeforeReboot { get; private set; }
        public bool FtpUpdateAutoEnabled { get; private set; }
        public bool IsEnrolled { get; private set; }
        public bool DNSNameEnabled { get; private set; }
        public string DNSName { get; private set; }
        public bool VncPromptUser { get; private set; }
        /// <summary>
        /// The tag cases of UpdateConfiguration write into the members of this object instead of
        /// replacing it, so it must be non-null when they run. InitConfiguration fills it from
        /// RefreshTags.
        /// </summary>
        public CustomTags CustomTags { get; set; }
        public string ProxyUrl { get; private set; }
        public string ProxyLogin { get; private set; }
        public string ProxyPassword { get; private set; }
        public string IdentifierMode { get; set; }
        public int FileTransferDirectGlobalSpeedUploadLimit { get; private set; }
        public int FileTransferDirectGlobalSpeedDownloadLimit { get; private set; }
        public int FileTransferDirectSpeedUploadLimit { get; private set; }
        public int FileTransferDirectSpeedDownloadLimit { get; private set; }
        public bool FileTransferDistributedEnabled { get; private set; }
        public int FileTransferDistributedPort { get; private set; }
        /// <summary>
        /// KB/s; 0 is no limit.
        /// </summary>
        public int FileTransferDistributedGlobalSpeedUploadLimit { get; private set; }
        public int FileTransferDistributedGlobalSpeedDownloadLimit { get; private set; }
        public int WebAgentPort { get; private set; }
        /// <summary>
        /// A second name for ManagerHandlerURL that returns the same reference. It has no setter,
        /// so assignments go through ManagerHandlerURL.
        /// </summary>
        public Uri ManagerHandlerUrl => this.ManagerHandlerURL;
        public string MonitoringServicesRunningExcludes { get; private set; }
        public string MonitoringApplicationsRunningExcludes { get; private set; }
        public string MonitoringApplicationsInstalledExcludes { get; private set; }
        public string PluginsFolder { get; private set; }
        public string SavedHash { get; set; }
        public Guid RemoteID { get; set; }
        public string FirewallHash { get; set; }
        /// <summary>
        /// P2pStatus and P2pPort are neither loaded from nor saved to the file by this class; they
        /// hold only what callers assign.
        /// </summary>
        public bool P2pStatus { get; set; }
        public int P2pPort { get; set; }

        /// <summary>
        /// Obtained once in the constructor. SetManagerUrl and GetAbsolutePath ask Logger.GetLogger
        /// for a logger again instead of using this field.
        /// </summary>
        [NonSerialized]
        private readonly Logging.ILogger _logger;
        /// <summary>
        /// Orders the reads and writes of Miletia.config and its backup. It is an instance field,
        /// so it orders only the calls made through one object.
        /// </summary>
        [NonSerialized]
        private readonly object _configFileLock = new object();

        private AgentConfiguration()
        {
            // Only the logger is set here; configurationCollection stays null until
            // InitConfiguration runs LoadConfigurationFile, and any GetValue call before that
            // fails.
            this._logger = Logger.GetLogger(this);
        }

        /// <summary>
        /// Builds the instance through the private constructor and reads the file at once, so
        /// callers never hold an object whose settings collection is still null; every GetValue
        /// call depends on it.
        /// </summary>
        public static AgentConfiguration LoadConfiguration()
        {
            AgentConfiguration config = new AgentConfiguration();
            // A load failure leaves InitConfiguration as an ApplicationException, so the caller
            // receives the exception and never a half-filled instance.
            config.InitConfiguration();
            return config;
        }

        /// <summary>
        /// Initializes the configuration.
        /// </summary>
        private void InitConfiguration()
        {
            // Must run first: it fills configurationCollection, and every GetValue below reads
            // from it. If the file cannot be loaded or restored, an ApplicationException leaves
            // this method and no settings are read.
            this.LoadConfigurationFile();

            this.TrayEnabled = true; // tray activée par défaut

            // Both ports take any integer that int.Parse accepts. Nothing here limits them to
            // valid port numbers, and an unparsable value falls back to the default constant.
            this.SynchronisationPort = this.GetValue<int>(SYNCHRONISATION_PORT_KEY, SYNCHRONISATION_PORT_DEFAULT);
            this.EnlistmentPort = this.GetValue<int>(ENLISTMENT_PORT_KEY, ENLISTMENT_PORT_DEFAULT);

            //défault value is false for synchronisation enabled
            this.SynchronisationEnabled = this.GetValue<bool>(SYNCHRONISATION_ENABLED_KEY, false);
            //défault value is true for enlistment enabled
            this.EnlistmentEnabled = this.GetValue<bool>(ENLISTMENT_ENABLED_KEY, true);
            this.PulseDelay = this.GetValue<int>(PULSE_DELAY_KEY, PULSE_DELAY_DEFAULT);
            this.PulseEnabled = this.GetValue<bool>(PULSE_ENABLED_KEY, false);
            // An explicit value in the file wins. Without one, the folder is created next to the
            // application folder. GetPath then turns either separator into the platform separator,
            // so "Param/Sub" and "Param\Sub" become the same path.
            this.ParamPath = this.GetPath(this.GetValue<string>(PARAM_PATH_KEY, GetAbsolutePath(PARAM_PATH_DEFAULT)));
            // Goes up two levels instead of one. With a current directory C:\A\B\Bin, this gives
            // C:\A\Repository\, while PARAM_PATH_DEFAULT gives C:\A\B\ParamMileTia\.
            this.LocalFolderPath = this.GetPath(this.GetValue<string>(LOCAL_FOLDER_PATH_KEY, GetAbsolutePath(LOCAL_FOLDER_PATH_DEFAULT, 2)));
            
            // GetAbsolutePath runs as an argument before GetValue looks at the key, so each
            // default folder is created on every load even when the file names another path.
            this.MiletiaConnectionFolder = this.GetPath(this.GetValue<string>(CONNECTIONS_PATH_KEY, GetAbsolutePath(CONNECTIONS_PATH_DEFAULT)));
            this.MiletiaMonitoringRulesFolder = this.GetPath(this.GetValue<string>(MONITORING_RULES_PATH_KEY, GetAbsolutePath(MONITORING_RULES_PATH_DEFAULT)));

            // Tags are read from the collection just loaded. No reload is done here, since
            // LoadConfigurationFile has only just run.
            this.CustomTags = this.RefreshTags();
            // Reads ManagerHandlerPath before building the URL, because the URL is checked against
            // the handler path and extended with it.
            this.SetManagerUrl();

            // A file without this key counts as not enrolled, which lets FindAndApplyCustomSetup
            // apply setup.dat.
            this.IsEnrolled = this.GetValue<bool>(IS_ENROLLED_KEY, false);
            this.DNSNameEnabled = this.GetValue<bool>(DNS_NAME_ENABLED_KEY, true);
            this.DNSName = this.GetValue<string>(DNS_NAME_KEY, DNS_NAME_DEFAULT);
            this.FtpUpdateAutoEnabled = this.GetValue<bool>(FTP_UPDATE_ENABLED_KEY, false);
            this.FtpAddress = this.GetValue<string>(FTP_ADDRESS, string.Empty);
            this.FtpPort = this.GetValue<string>(FTP_PORT, string.Empty);
            this.FtpLogin = this.GetValue<string>(FTP_LOGIN, string.Empty);
            this.FtpPassword = this.GetValue<string>(FTP_PASSWORD, string.Empty);
            this.FtpPath = this.GetValue<string>(FTP_PATH, string.Empty);
            this.FbwfLowMemoryCritical = this.GetValue<string>(FBWF_LOWMEMORYCRITICAL, string.Empty);
            this.FbwfLowMemoryWarning = this.GetValue<string>(FBWF_LOWMEMORYWARNING, string.Empty);
            this.FbwfTimeBeforeReboot = this.GetValue<string>(FBWF_TIMEBEFOREREBOOT, string.Empty);
            this.UwfLowMemoryCritical = this.GetValue<string>(UWF_LOWMEMORYCRITICAL, string.Empty);
            this.UwfLowMemoryWarning = this.GetValue<string>(UWF_LOWMEMORYWARNING, string.Empty);
            this.UwfTimeBeforeReboot = this.GetValue<string>(UWF_TIMEBEFOREREBOOT, string.Empty);
            this.VncPromptUser = this.GetValue<bool>(VNC_PROMPT_KEY, false);
            this.ImageVersion = this.GetValue<string>(IMAGE_VERSION_KEY, VERSION_DEFAULT);
            this.ProfilVersion = this.GetValue<string>(PROFIL_VERSION_KEY, VERSION_DEFAULT);
            this.FtpFileInfo = this.GetValue<string>(FTP_FILE_INFO_KEY, string.Empty);

            // Applied after the read, so a stored value under 30 seconds, or one that fails to
            // parse, still ends as at least 30. An invalid value first falls back to
            // PULSE_DELAY_DEFAULT inside GetValue.
            if (this.PulseDelay < PULSE_DELAY_MIN)
            {
                this.PulseDelay = PULSE_DELAY_MIN;
            }

            this.InventoryEnabled = this.GetValue<bool>(INVENTORY_ENABLED_KEY, true);
            this.HelloSleepMin = this.GetValue<int>(HELLO_SLEEP_MIN_KEY, HELLO_SLEEP_MIN);
            // Uses the minimum as the default for the maximum too. When neither key is present,
            // both are 15000, a range of zero.
            this.HelloSleepMax = this.GetValue<int>(HELLO_SLEEP_MAX_KEY, HELLO_SLEEP_MIN);
            this.FileTransferDirectSpeedDownloadLimit = this.GetValue<int>(FILE_TRANSFER_DIRECT_SPEED_DOWNLOAD_LIMIT_KEY, FILE_TRANSFER_DIRECT_SPEED_DOWNLOAD_LIMIT_DEFAULT);
            this.FileTransferDirectSpeedUploadLimit = this.GetValue<int>(FILE_TRANSFER_DIRECT_SPEED_UPLOAD_LIMIT_KEY, FILE_TRANSFER_DIRECT_SPEED_UPLOAD_LIMIT_DEFAULT);
            this.FileTransferDirectGlobalSpeedDownloadLimit = this.GetValue<int>(FILE_TRANSFER_DIRECT_GLOBAL_SPEED_DOWNLOAD_LIMIT_KEY, FILE_TRANSFER_DIRECT_GLOBAL_SPEED_DOWNLOAD_LIMIT_DEFAULT);
            this.FileTransferDirectGlobalSpeedUploadLimit = this.GetValue<int>(FILE_TRANSFER_DIRECT_GLOBAL_SPEED_UPLOAD_LIMIT_KEY, FILE_TRANSFER_DIRECT_GLOBAL_SPEED_UPLOAD_LIMIT_DEFAULT);
            this.FileTransferDistributedEnabled = this.GetValue<bool>(FILE_TRANSFER_DISTRIBUTED_ENABLED_KEY, false);
            this.FileTransferDistributedPort = this.GetValue<int>(FILE_TRANSFER_DISTRIBUTED_PORT_KEY, FILE_TRANSFER_DISTRIBUTED_PORT_DEFAULT);
            this.FileTransferDistributedGlobalSpeedUploadLimit = this.GetValue<int>(FILE_TRANSFER_DISTRIBUTED_GLOBAL_SPEED_UPLOAD_LIMIT_KEY, 0);
            this.FileTransferDistributedGlobalSpeedDownloadLimit = this.GetValue<int>(FILE_TRANSFER_DISTRIBUTED_GLOBAL_SPEED_DOWNLOAD_LIMIT_KEY, 0);
            this.WebAgentPort = this.GetValue<int>(WEB_AGENT_PORT_KEY, WEB_AGENT_PORT_DEFAULT);
            this.ProxyUrl = this.GetValue<string>(PROXY_URL, string.Empty);
            this.ProxyLogin = this.GetValue<string>(PROXY_LOGIN, string.Empty);
            this.ProxyPassword = this.GetValue<string>(PROXY_PASSWORD, string.Empty);
            // The default is used when the key is absent; this class does not check that the
            // stored text is one of a known set of modes.
            this.IdentifierMode = this.GetValue<string>(IDENTIFIER_MODE, IDENTIFIER_MODE_DEFAULT);
            this.MonitoringServicesRunningExcludes = this.GetValue<string>(MONITORING_SERVICES_RUNNING_EXCLUDE, string.Empty);
            this.MonitoringApplicationsRunningExcludes = this.GetValue<string>(MONITORING_APPLICATIONS_RUNNING_EXCLUDE, string.Empty);
            this.MonitoringApplicationsInstalledExcludes = this.GetValue<string>(MONITORING_APPLICATIONS_INSTALLED_EXCLUDE, string.Empty);
            this.PluginsFolder = this.GetPath(this.GetValue<string>(PLUGIN_PATH_KEY, GetAbsolutePath(PLUGIN_PATH_DEFAULT)));
            this.SavedHash = this.GetValue<string>(LAST_IDENTITY_KEY, LAST_IDENTITY_DEFAULT);
            // Guid.Empty means no remote identifier is stored. UpdateConfiguration never writes
            // Guid.Empty back, so this default is also what a fresh file yields.
            this.RemoteID = this.GetValue<Guid>(REMOTE_IDENTIFIER, Guid.Empty);
            this.FirewallHash = this.GetValue<string>(FIREWALL_HASH_KEY, FIREWALL_HASH_DEFAULT);
        }

        /// <summary>
        /// Backups the configuration file.
        /// </summary>
        private bool BackupConfigurationFile()
        {
            // Any failure, a missing live file included, becomes an ApplicationException. false is
            // returned only when the copy and move complete but the final existence check finds no
            // backup.
            try
            {
                this._logger.Debug("Begin BackupConfigurationFile()");
                lock (this._configFileLock)
                {
                    FileInfo config = new FileInfo(ConfigFileName);
                    if (!config.Exists)
                    {
                        throw new FileNotFoundException("The file does not exist.", config.FullName);
                    }

                    // The temporary file sits beside the backup, so the Replace or Move below
                    // stays in the same directory.
                    const string BackupFileNameTemp = BackupFileName + ".tmp";
                    // Copies to a temporary file first, so the existing backup is swapped out only
                    // once a complete copy exists. The overwrite flag replaces a .tmp left behind
                    // by an earlier failed attempt.
                    File.Copy(ConfigFileName, BackupFileNameTemp, true);

                    // File.Replace needs its destination to exist already. The first backup is
                    // therefore moved into place instead of replaced.
                    if (File.Exists(BackupFileName))
                    {
                        // File.Replace moves the temporary file over the backup and removes the
                        // .tmp. Passing null as the third argument keeps no copy of the previous
                        // backup.
                        File.Replace(BackupFileNameTemp, BackupFileName, null);
                    }
                    else
                    {
                        File.Move(BackupFileNameTemp, BackupFileName);
                    }

                    return File.Exists(BackupFileName);
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException("Unable to backup the configuration file.", e);
            }
            finally
            {
                this._logger.Debug("End BackupConfigurationFile()");
            }
        }

        /// <summary>
        /// Restores the configuration file.
        /// </summary>
        private bool RestoreConfigurationFile()
        {
            // Copies the backup over the live file with overwrite, so whatever the live file held
            // is lost, and the backup stays where it is for later restores.
            try
            {
                this._logger.Debug("Begin RestoreConfigurationFile()");
                lock (this._configFileLock)
                {
                    FileInfo backupFile = new FileInfo(BackupFileName);
                    if (!backupFile.Exists)
                    {
                        throw new FileNotFoundException("The file does not exist.", backupFile.FullName);
                    }

                    FileInfo restoredFile = backupFile.CopyTo(ConfigFileName, true);
                    return restoredFile != null && restoredFile.Exists;
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException("Unable to restore the configuration file.", e);
            }
            finally
            {
                this._logger.Debug("End RestoreConfigurationFile()");
            }
        }

        /// <summary>
        /// Opens the file as a mapped exe configuration, so any path can be read, not only the
        /// running executable's own config. ConfigurationErrorsException passes through unchanged
        /// so callers can tell a malformed file from other failures; everything else is wrapped
        /// with the file name.
        /// </summary>
        private System.Configuration.Configuration ReadConfigurationFile(string filename)
        {
            try
            {
                ExeConfigurationFileMap configFile = new ExeConfigurationFileMap { ExeConfigFilename = filename };
                // ConfigurationUserLevel.None opens only the mapped file, with no per-user roaming
                // or local configuration layered over it.
                return ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            }
            catch (ConfigurationErrorsException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new ApplicationException($"Unable to read the configuration file: {filename}", e);
            }
        }

        /// <summary>
        /// Reads the live file. If that fails, it falls back to the backup, but only after proving
        /// the backup can itself be read. Whatever goes wrong in the fallback, the caller receives
        /// the original error of the live file.
        /// </summary>
        private System.Configuration.Configuration GetConfiguration()
        {
            try
            {
                this._logger.Debug("Begin GetConfiguration()");
                return this.ReadConfigurationFile(ConfigFileName);
            }
            catch (Exception e)
            {
                // Reached for any failure of the live file, a malformed file included, since
                // ReadConfigurationFile lets ConfigurationErrorsException through unchanged.
                this._logger.Warn("Primary configuration file 'Miletia.config' could not be read, attempting restore from backup.", e);
                try
                {
                    // Reading the backup first keeps a damaged backup from overwriting the live
                    // file. The result is discarded; only the absence of an exception matters
                    // here.
                    this.ReadConfigurationFile(BackupFileName);
                    this._logger.Warn("Backup configuration file is readable, restoring.");
                }
                catch (FileNotFoundException)
                {
                    this._logger.Fatal("Backup configuration file 'Miletia.config.bak' is absent, cannot restore.");
                    // Rethrows the primary file's exception, not the backup's, so the caller sees
                    // why the live file failed.
                    throw e;
                }
                catch (Exception e2)
                {
                    this._logger.Fatal("Backup configuration file 'Miletia.config.bak' is corrupted or unreadable, cannot restore.", e2);
                    throw e;
                }
                // RestoreConfigurationFile signals most failures by throwing ApplicationException;
                // such an exception is outside the inner try, so it leaves this method as its own
                // exception. This check covers a copy that reports success while no file exists.
                if (!this.RestoreConfigurationFile())
                {
                    this._logger.Fatal("Restore of 'Miletia.config.bak' to 'Miletia.config' failed.");
                    throw e;
                }
                this._logger.Info("Configuration restored from backup 'Miletia.config.bak', reloading.");
                // Reads the live file again after the restore, so the returned object points at
                // Miletia.config and a later Save writes there, not to the backup.
                return this.ReadConfigurationFile(ConfigFileName);
            }
            finally
            {
                this._logger.Debug("End GetConfiguration()");
            }
        }

        /// <summary>
        /// Loads the configuration file.
        /// </summary>
        private void LoadConfigurationFile(bool doBackup = true)
        {
            // Set when the live file was replaced from the backup, so the backup step at the end
            // is skipped for this load.
            bool restored = false;
            try
            {
                this._logger.Debug("Begin LoadConfigurationFile()");
                // The lock is the same object the helpers below take again. Monitor locks are
                // re-entrant on one thread, so the nested lock calls in Check, Restore and Backup
                // do not deadlock.
                lock (this._configFileLock)
                {
                    //check the file
                    if (!File.Exists(ConfigFileName) || !this.CheckConfigurationFile())
                    {
                        // Also reached when the file exists but is unreadable or lacks a required
                        // key. The backup then overwrites it, and any settings it held beyond the
                        // backup are lost.
                        this._logger.Info("Unable to find the configuration file Miletia.config -> restore the backup");
                        if (!this.RestoreConfigurationFile())
                        {
                            // A missing backup throws inside RestoreConfigurationFile instead of
                            // returning false. Either way, the outer catch wraps the error once
                            // more.
                            throw new ApplicationException("Unable to restore the configuration file.");
                        }
                        // After a restore the live file equals the backup. Copying it back would
                        // gain nothing, so the backup step below is skipped.
                        restored = true;
                    }

                    //read the configuration
                    System.Configuration.Configuration configuration = this.GetConfiguration();
                    // Kept as a field so GetValue can read without reopening the file. It reflects
                    // the file as of this load, not later writes made through
                    // SetConfigurationValue.
                    this.configurationCollection = configuration.AppSettings.Settings;
                    //to prevent Configuration.Save() where we explicitly clear the collection
                    this.configurationCollection.EmitClear = false;

                    //backup the configuration file
                    if (!restored && doBackup && this.CheckConfigurationFile())
                    {
                        // CheckConfigurationFile runs again on the file just read, so an
                        // incomplete file never replaces the backup. With doBackup true, every
                        // successful load makes the current valid file the new fallback.
                        this._logger.Info("Backing up configuration file Miletia.config to Miletia.config.bak");
                        if (!this.BackupConfigurationFile())
                        {
                            throw new ApplicationException("Unable to backup the configuration file.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // All errors, the ApplicationException raised by the helpers included, are wrapped
                // again, so the root cause sits two or three InnerException levels below this one.
                throw new ApplicationException("Unable to load the configuration file.", e);
            }
            finally
            {
                this._logger.Debug("End LoadConfigurationFile()");
            }
        }

        private void SetManagerUrl()
        {
            this.ManagerHandlerPath = this.GetValue<string>(MANAGER_HANDLER_PATH_KEY, MANAGER_HANDLER_PATH_DEFAULT);

            // The token is replaced with 80 formatted in invariant culture; a URL without the
            // token passes through unchanged.
            string managerUrl = this.GetValue<string>(MANAGER_URL_KEY, MANAGER_URL_LOCAL_DEFAULT)
                .Replace("{HTTP_PORT}", MANAGER_URL_PORT_DEFAULT.ToString(CultureInfo.InvariantCulture));
            //Add the conf on the URL
            if (!managerUrl.EndsWith("/"))
                managerUrl += "/";

            if (!managerUrl.EndsWith(this.ManagerHandlerPath))
                managerUrl += this.ManagerHandlerPath;

            // If the text is not an absolute URI, ManagerHandlerURL keeps its previous value.
            // During the first load that value is null.
            if (Uri.TryCreate(managerUrl, UriKind.Absolute, out var managerUri))
            {
                // Only plain http is upgraded, and the port is forced to 443 whatever port was
                // given. Any other scheme is kept as is.
                if (managerUri.Scheme == Uri.UriSchemeHttp)
                {
                    var uriBuilder = new UriBuilder(managerUri)
                    {
                        Scheme = Uri.UriSchemeHttps,
                        Port = 443
                    };

                    managerUri = uriBuilder.Uri;
                }

                // The new Uri is built from AbsoluteUri, so the stored form is the normalized
                // text, with a port equal to the scheme default left out.
                this.ManagerHandlerURL = new Uri(managerUri.AbsoluteUri);
            }

            Logging.Logger.GetLogger(this).Debug("this.ManagerHandlerURL: {0}", this.ManagerHandlerURL);
        }

        /// <summary>
        /// Sets the configuration value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        private void SetConfigurationValue(string key, string value)
        {
            // Opens a fresh Configuration from disk instead of using the cached collection, so the
            // save builds on the file's current content and earlier writes are kept.
            try
            {
                this._logger.Debug("Begin SetConfigurationValue()");
                lock (this._configFileLock)
                {
                    System.Configuration.Configuration configuration = this.ReadConfigurationFile(ConfigFileName);
                    KeyValueConfigurationCollection collection = configuration.AppSettings.Settings;
                    // Prevents Save from emitting a clear element at the start of appSettings.
                    collection.EmitClear = false;

                    // A file with no settings at all is left untouched and the value is dropped.
                    // Callers still update their in-memory property afterwards.
                    if (collection.Count <= 0)
                    {
                        this._logger.Info("No item found in configuration file: Miletia.config");
                        return;
                    }

                    this._logger.Info("Update configuration key " + key);
                    //try to get the key if it already exists
                    KeyValueConfigurationElement node = collection[key];
                    if (node != null)
                    {
                        //change the old value
                        node.Value = value;
                    }
                    else
                    {
                        //add the element (since it does not exist)
                        collection.Add(key, value);
                    }

                    //save the configuration file
                    this.SaveConfiguration(configuration);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so a failed write does not stop
                // UpdateConfiguration from changing the in-memory property and reporting the
                // change.
                this._logger.Error("Unable to set the configuration value.", e);
            }
            finally
            {
                this._logger.Debug("End SaveConfiguration()");
            }
        }

        /// <summary>
        /// Saves the configuration file.
        /// </summary>
        private void SaveConfiguration(System.Configuration.Configuration configuration)
        {
            try
            {
                this._logger.Debug("Begin SaveConfiguration()");
                //check params
                if (configuration == null)
                {
                    throw new ArgumentNullException("configuration");
                }

                this._logger.Info("Save the configuration to file: " + configuration.FilePath);
                // ConfigurationSaveMode.Full writes every property of the configuration into the
                // file, not only those changed since it was opened.
                configuration.Save(ConfigurationSaveMode.Full);
                this._logger.Info("the configuration file is saved");
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Unable to save the configuration file.", ex);
            }
            finally
            {
                this._logger.Debug("End SaveConfiguration()");
            }
        }

        /// <summary>
        /// A file that lacks any of these keys counts as damaged, which triggers a restore from
        /// backup on load. It also blocks taking a backup of that file.
        /// </summary>
        private static readonly string[] RequiredConfigurationKeys = { MANAGER_URL_KEY, IS_ENROLLED_KEY, IMAGE_VERSION_KEY, PULSE_ENABLED_KEY };

        /// <summary>
        /// Verifies that the configuration file is not empty and all required configuration keys are present.
        /// </summary>
        /// <returns></returns>
        private bool CheckConfigurationFile()
        {
            // Any exception, including a malformed file, yields false instead of propagating, and
            // LoadConfigurationFile treats false as a damaged file to restore.
            try
            {
                this._logger.Debug("Begin CheckConfigurationFile()");
                lock (this._configFileLock)
                {
                    System.Configuration.Configuration configuration = this.ReadConfigurationFile(ConfigFileName);
                    // HasFile is false when no file exists at the mapped path, so an absent file
                    // fails the check the same way as an empty appSettings section.
                    if (configuration == null || !configuration.HasFile || configuration.AppSettings.Settings.Count == 0)
                    {
                        return false;
                    }

                    KeyValueConfigurationCollection collection = configuration.AppSettings.Settings;
                    bool valid = true;
                    // The loop does not stop at the first gap, so every missing key is logged: a
                    // file lacking both Communication.Url and Miletia.Is.Enrolled produces two
                    // warnings and one false.
                    foreach (string requiredKey in RequiredConfigurationKeys)
                    {
                        if (collection[requiredKey] == null)
                        {
                            this._logger.Warn("Required configuration key missing: " + requiredKey);
                            valid = false;
                        }
                    }

                    return valid;
                }
            }
            catch (Exception ex)
            {
                this._logger.Error("Unable to check the configuration file: Miletia.config", ex);
                return false;
            }
            finally
            {
                this._logger.Debug("End CheckConfigurationFile()");
            }
        }

        public void UpdateManagerUrl(string url)
        {
            this.SetConfigurationValue(MANAGER_URL_KEY, url);
            this.ManagerHandlerURL = new Uri(url + "/" + this.ManagerHandlerPath);
        }

        //config
        /// <summary>
        /// Gets the value from key.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key">The key.</param>
        /// <param name="defaultValue">The default value.</param>
        private T GetValue<T>(string key, T defaultValue)
        {
            // A key that is absent or present with a null value yields the default. For string the
            // text is returned as is, an empty one included; for int, bool and Guid a parse
            // failure falls back, so Miletia.Pulse.Delay set to abc gives 30 and set to 45 gives
            // 45.
            object value = defaultValue;
            // Requires LoadConfigurationFile to have filled the field; on a null collection this
            // line throws.
            KeyValueConfigurationElement element = this.configurationCollection[key];
            if (element?.Value != null)
            {
                //by default, the value is a string
                if (typeof(T) == typeof(string))
                {
                    value = element.Value;
                }
                else if (typeof(T) == typeof(int))
                {
                    try
                    {
                        value = int.Parse(element.Value);
                    }
                    catch
                    {
                        //Nothing to do
                        value = defaultValue;
                    }
                }
                else if (typeof(T) == typeof(bool))
                {
                    try
                    {
                        value = bool.Parse(element.Value);
                    }
                    catch
                    {
                        //Nothing to do
                        value = defaultValue;
                    }
                }
                else if (typeof(T) == typeof(Guid))
                {
                    try
                    {
                        value = Guid.Parse(element.Value);
                    }
                    catch
                    {
                        //Nothing to do
                        value = defaultValue;
                    }
                }
            }

            // Covers types with no parse branch: value is still the boxed default then, so the
            // default is returned.
            if (!(value is T))
            {
                return defaultValue;
            }

            return (T)value;
        }


        /// <summary>
        /// Gets the absolute path based on the parent directory of the current directory.
        /// </summary>
        /// <param name="relativePath">The relative path.</param>
        /// <returns></returns>
        private string GetAbsolutePath(string relativePath, int nbParentDir = 1)
        {
            // Climbing stops quietly at a drive root: with current directory C:\Bin and
            // nbParentDir 2, parentDir is C:\ and stays there, giving C:\Repository\. The trailing
            // separator is always added to a returned path.
            string absolutePath = null;
            DirectoryInfo currentDir = new DirectoryInfo(Environment.CurrentDirectory);
            DirectoryInfo parentDir = currentDir.Parent;
            if (parentDir != null)
            {
                for (var i = 1; i < nbParentDir; i++)
                { 
                    if(parentDir.Parent != null)
                    {
                        parentDir = parentDir.Parent;
                    }
                }
                absolutePath = Path.Combine(parentDir.FullName, relativePath) + Path.DirectorySeparatorChar;
                try
                {
                    // CreateDirectory also creates missing parent folders and does nothing when
                    // the folder exists. A failure is logged and rethrown, which ends
                    // InitConfiguration.
                    Directory.CreateDirectory(absolutePath);
                }
                catch (Exception e)
                {
                    Logging.Logger.GetLogger(this).Error(e);
                    throw;
                }
            }

            // Reached when the current directory has no parent, for example when it is a drive
            // root. There is then no application folder to anchor defaults to.
            if (string.IsNullOrEmpty(absolutePath))
            {
                var exception = new FileNotFoundException("Impossible to determine the application folder");
                Logging.Logger.GetLogger(this).Error(exception);
                throw exception;
            }

            return absolutePath;
        }

        private string GetPath(string path)
        {
            // Accepts paths written with either separator, so a file edited on another platform
            // still resolves.
            char anotherSeparator = Path.DirectorySeparatorChar == '\\' ? '/' : '\\';
            return path.Replace(anotherSeparator, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Maps the public enum to the stored key name. Unknown members map to an empty string,
        /// which matches no case in UpdateConfiguration, so updating them does nothing.
        /// </summary>
        private string GetConfigurationKey(AgentConfigurationKey key)
        {
            switch (key)
            {
                case AgentConfigurationKey.SynchronisationPort: return SYNCHRONISATION_PORT_KEY;
                case AgentConfigurationKey.EnlistmentPort: return ENLISTMENT_PORT_KEY;
                case AgentConfigurationKey.PulseDelay: return PULSE_DELAY_KEY;
                case AgentConfigurationKey.ManagerHandlerURL: return MANAGER_URL_KEY;
                case AgentConfigurationKey.SynchronisationEnabled: return SYNCHRONISATION_ENABLED_KEY;
                case AgentConfigurationKey.EnlistmentEnabled: return ENLISTMENT_ENABLED_KEY;
                case AgentConfigurationKey.PulseEnabled: return PULSE_ENABLED_KEY;
                case AgentConfigurationKey.ScriptPath: return SCRIPT_PATH_KEY;
                case AgentConfigurationKey.ParamPath: return PARAM_PATH_KEY;
                case AgentConfigurationKey.LocalFolderPath: return LOCAL_FOLDER_PATH_KEY;
                case AgentConfigurationKey.ConnectionsPath: return CONNECTIONS_PATH_KEY;
                case AgentConfigurationKey.ImageVersion: return IMAGE_VERSION_KEY;
                case AgentConfigurationKey.ProfilVersion: return PROFIL_VERSION_KEY;
                case AgentConfigurationKey.FtpFileInfo: return FTP_FILE_INFO_KEY;
                case AgentConfigurationKey.FtpUpdateAutoEnabled: return FTP_UPDATE_ENABLED_KEY;
                case AgentConfigurationKey.FtpAddress: return FTP_ADDRESS;
                case AgentConfigurationKey.FtpPort: return FTP_PORT;
                case AgentConfigurationKey.FtpLogin: return FTP_LOGIN;
                case AgentConfigurationKey.FtpPassword: return FTP_PASSWORD;
                case AgentConfigurationKey.FbwfLowMemoryWarning: return FBWF_LOWMEMORYWARNING;
                case AgentConfigurationKey.FbwfLowMemoryCritical: return FBWF_LOWMEMORYCRITICAL;
                case AgentConfigurationKey.FbwfTimeBeforeReboot: return FBWF_TIMEBEFOREREBOOT;
                case AgentConfigurationKey.UwfLowMemoryCritical: return UWF_LOWMEMORYCRITICAL;
                case AgentConfigurationKey.UwfLowMemoryWarning: return UWF_LOWMEMORYWARNING;
                case AgentConfigurationKey.UwfTimeBeforeReboot: return UWF_TIMEBEFOREREBOOT;
                case AgentConfigurationKey.FtpPath: return FTP_PATH;
                case AgentConfigurationKey.VncPromptUser: return VNC_PROMPT_KEY;
                case AgentConfigurationKey.Tags: return TAG_KEY;
                case AgentConfigurationKey.InventoryEnabled: return INVENTORY_ENABLED_KEY;
                case AgentConfigurationKey.HelloSleepMin: return HELLO_SLEEP_MIN_KEY;
                case AgentConfigurationKey.HelloSleepMax: return HELLO_SLEEP_MAX_KEY;
                case AgentConfigurationKey.ManagerHandlerPath: return MANAGER_HANDLER_PATH_KEY;
                case AgentConfigurationKey.MonitoringRulesPath: return MONITORING_RULES_PATH_KEY;
                case AgentConfigurationKey.ProxyUrl: return PROXY_URL;
                case AgentConfigurationKey.ProxyLogin: return PROXY_LOGIN;
                case AgentConfigurationKey.ProxyPassword: return PROXY_PASSWORD;
                case AgentConfigurationKey.DNSName: return DNS_NAME_KEY;
                case AgentConfigurationKey.DNSNameEnabled: return DNS_NAME_ENABLED_KEY;
                case AgentConfigurationKey.IdentifierMode: return IDENTIFIER_MODE;
                case AgentConfigurationKey.IsEnrolled: return IS_ENROLLED_KEY;
                case AgentConfigurationKey.FileTransferDirectDownloadSpeed: return FILE_TRANSFER_DIRECT_SPEED_DOWNLOAD_LIMIT_KEY;
                case AgentConfigurationKey.FileTransferDirectUploadSpeed: return FILE_TRANSFER_DIRECT_SPEED_UPLOAD_LIMIT_KEY;
                case AgentConfigurationKey.FileTransferDirectGlobalDownloadSpeed: return FILE_TRANSFER_DIRECT_GLOBAL_SPEED_DOWNLOAD_LIMIT_KEY;
                case AgentConfigurationKey.FileTransferDirectGlobalUploadSpeed: return FILE_TRANSFER_DIRECT_GLOBAL_SPEED_UPLOAD_LIMIT_KEY;
                case AgentConfigurationKey.MonitoringServicesRunningExclude: return MONITORING_SERVICES_RUNNING_EXCLUDE;
                case AgentConfigurationKey.MonitoringApplicationsRunningExclude: return MONITORING_APPLICATIONS_RUNNING_EXCLUDE;
                case AgentConfigurationKey.MonitoringApplicationsInstalledExclude: return MONITORING_APPLICATIONS_INSTALLED_EXCLUDE;
                case AgentConfigurationKey.PluginsFolder: return PLUGIN_PATH_KEY;
                case AgentConfigurationKey.SavedHash: return LAST_IDENTITY_KEY;
                case AgentConfigurationKey.RemoteID: return REMOTE_IDENTIFIER;
                case AgentConfigurationKey.FirewallHash: return FIREWALL_HASH_KEY;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Updates the configuration.
        /// </summary>
        /// <returns></returns>
        public bool UpdateConfiguration(AgentConfigurationKey configurationKey, object value)
        {
            // Dispatches on the key name returned by GetConfigurationKey. A value of the wrong
            // type is ignored silently: nothing is written and false is returned, so PulseDelay
            // given the string 60 does nothing, while the int 60 is written.
            bool configurationValuesChanged = false;
            string configKey = this.GetConfigurationKey(configurationKey);
            switch (configKey)
            {
                case SYNCHRONISATION_PORT_KEY:
                    if (value is int)
                    {
                        // The file is written before the property changes. Because
                        // SetConfigurationValue swallows its errors, the property and the return
                        // value change even when the write failed.
                        this.SetConfigurationValue(SYNCHRONISATION_PORT_KEY, value.ToString());
                        this.SynchronisationPort = (int)value;
                        configurationValuesChanged = true;
                    }
                    break;
                case ENLISTMENT_PORT_KEY:
                    if (value is int)
                    {
                        this.SetConfigurationValue(ENLISTMENT_PORT_KEY, value.ToString());
                        this.EnlistmentPort = (int)value;
                        configurationValuesChanged = true;
                    }
                    break;
                case PULSE_DELAY_KEY:
                    if (value is int)
                    {
                        this.SetConfigurationValue(PULSE_DELAY_KEY, value.ToString());
                        // Example: a value of 10 is stored as 10, but the property becomes
                        // Math.Max(10, 30) = 30; a value of 45 is stored and used as 45.
                        this.PulseDelay = Math.Max((int)value, PULSE_DELAY_MIN);
                        configurationValuesChanged = true;
                    }
                    break;
                // null resets to the local default rather than being ignored. Only a Uri is
                // accepted otherwise; a URL passed as a string does nothing.
                case MANAGER_URL_KEY:
                    if (value == null)
                    {
                        this.SetConfigurationValue(MANAGER_URL_KEY, MANAGER_URL_LOCAL_DEFAULT);
                        string url = $"{MANAGER_URL_LOCAL_DEFAULT}/{this.ManagerHandlerPath}";
                        this.ManagerHandlerURL = new Uri(url);
                        configurationValuesChanged = true;
                    }
                    else if (value is Uri)
                    {
                        this.SetConfigurationValue(MANAGER_URL_KEY, value.ToString());
                        string url = $"{value}/{this.ManagerHandlerPath}";
                        this.ManagerHandlerURL = new Uri(url);
                        configurationValuesChanged = true;
                    }
                    break;
                case ENLISTMENT_ENABLED_KEY:
                    if (value is bool)
                    {
                        // bool.ToString writes True or False, which bool.Parse reads back on the
                        // next load.
                        var enlistmentEnabled = (bool)value;
                        this.SetConfigurationValue(ENLISTMENT_ENABLED_KEY, enlistmentEnabled.ToString());
                        this.EnlistmentEnabled = enlistmentEnabled;
                    }
                    break;
                case FTP_UPDATE_ENABLED_KEY:
                    if (value is bool)
                    {
                        this.SetConfigurationValue(FTP_UPDATE_ENABLED_KEY, value.ToString());
                        this.FtpUpdateAutoEnabled = (bool)value;
                        configurationValuesChanged = true;
                    }
                    break;
                case FTP_ADDRESS:
                    if (value is string)
                    {
                        this.SetConfigurationValue(FTP_ADDRESS, value.ToString());
                        this.FtpAddress = (string)value;
                        configurationValuesChanged = true;
                    }
                    break;
                // Accepts any non-null type and stores its ToString(), so both 21 and "21" are
                // saved as "21".
                case FTP_PORT:
                    if (value != null)
                    {
                        this.SetConfigurationValue(FTP_PORT, value.ToString());
                        this.FtpPort = value.ToString();
                        configurationValuesChanged = true;
                    }
                    break;
                case FTP_LOGIN:
                    if (value is string)
                    {
                        this.SetConfigurationValue(FTP_LOGIN, value.ToString());
                        this.FtpLogin = (string)value;
                        configurationValuesChanged = true;
                    }
                    break;
                case FTP_PASSWORD:
                    if (value is string)
                    {
                        this.SetConfigurationValue(FTP_PASSWORD, value.ToString());
                        this.FtpPassword = (string)value;
                        configurationValuesChanged = true;
                    }
                    break;
                case FTP_PATH:
                    if (value is string)
                    {
                        this.SetConfigurationValue(FTP_PATH, value.ToString());
                        this.FtpPath = (string)value;
                        configurationValuesChanged = true;
                    }
                    break;
                case VNC_PROMPT_KEY:
                    if (value is bool)
                    {
                        this.SetConfigurationValue(VNC_PROMPT_KEY, value.ToString());
                        this.VncPromptUser = (bool)value;
                        configurationValuesChanged = true;
                    }
                    break;
                case FBWF_LOWMEMORYCRITICAL:
                    if (value is string)
                    {
                        this.SetConfigurationValue(FBWF_LOWMEMORYCRITICAL, value.ToString());
                        this.FbwfLowMemoryCritical = (string)value;
                    }
                    break;
                case FBWF_LOWMEMORYWARNING:
                    if (value is string)
                    {
                        this.SetConfigurationValue(FBWF_LOWMEMORYWARNING, value.ToString());
                        this.FbwfLowMemoryWarning = (string)value;
                    }
                    break;
                case FBWF_TIMEBEFOREREBOOT:
                    if (value is string)
                    {
                        this.SetConfigurationValue(FBWF_TIMEBEFOREREBOOT, value.ToString());
                        this.FbwfTimeBeforeReboot = (string)value;
                    }
                    break;
                case UWF_LOWMEMORYCRITICAL:
                    if (value is string)
                    {
                        this.SetConfigurationValue(UWF_LOWMEMORYCRITICAL, value.ToString());
                        this.UwfLowMemoryCritical = (string)value;
                    }
                    break;
                case UWF_LOWMEMORYWARNING:
                    if (value is string)
                    {
                        this.SetConfigurationValue(UWF_LOWMEMORYWARNING, value.ToString());
                        this.UwfLowMemoryWarning = (string)value;
                    }
                    break;
                case UWF_TIMEBEFOREREBOOT:
                    if (value is string)
                    {
                        this.SetConfigurationValue(UWF_TIMEBEFOREREBOOT, value.ToString());
                        this.UwfTimeBeforeReboot = (string)value;
                    }
                    break;
                // Fields left null keep their current value, while an empty string clears the tag.
                // Each non-null field costs one full read and save of the file. Always reports a
                // change, even when every field was null.
                case TAG_KEY:
                    if (value is CustomTags)
                    {
                        CustomTags objTags = (CustomTags)value;
                        if (objTags.Tag1 != null)
                        {
                            this.SetConfigurationValue(TAG_1_KEY, objTags.Tag1);
                            // Each tag is copied into the existing CustomTags object rather than
                            // replacing it, so a caller holding that reference sees the new
                            // values.
                            this.CustomTags.Tag1 = objTags.Tag1;
                        }
                        if (objTags.Tag2 != null)
                        {
                            this.SetConfigurationValue(TAG_2_KEY, objTags.Tag2);
                            this.CustomTags.Tag2 = objTags.Tag2;
                        }
                        if (objTags.Tag3 != null)
                        {
                            this.SetConfigurationValue(TAG_3_KEY, objTags.Tag3);
                            this.CustomTags.Tag3 = objTags.Tag3;
                        }
                        if (objTags.Tag4 != null)
                        {
                            this.SetConfigurationValue(TAG_4_KEY, objTags.Tag4);
                            this.CustomTags.Tag4 = objTags.Tag4;
                        }
                        if (objTags.Tag5 != null)
                        {
                            this.SetConfigurationValue(TAG_5_KEY, objTags.Tag5);
                            this.CustomTags.Tag5 = objTags.Tag5;
                        }
                        if (objTags.TagAuto1 != null)
                        {
                            this.SetConfigurationValue(TAG_AUTO1_KEY, objTags.TagAuto1);
                            this.CustomTags.TagAuto1 = objTags.TagAuto1;
                        }
                        if (objTags.TagAuto1Cmd != null)
                        {
                            this.SetConfigurationValue(TAG_AUTO1COMMAND_KEY, objTags.TagAuto1Cmd);
                            this.CustomTags.TagAuto1Cmd = objTags.TagAuto1Cmd;
                        }
                        if (objTags.TagAuto2 != null)
                        {
                            this.SetConfigurationValue(TAG_AUTO2_KEY, objTags.TagAuto2);
                            this.CustomTags.TagAuto2 = objTags.TagAuto2;
                        }
                        if (objTags.TagAuto2Cmd != null)
                        {
                            this.SetConfigurationValue(TAG_AUTO2COMMAND_KEY, objTags.TagAuto2Cmd);
                            this.CustomTags.TagAuto2Cmd = objTags.TagAuto2Cmd;
                        }
                        if (objTags.TagAuto3 != null)
                        {
                            this.SetConfigurationValue(TAG_AUTO3_KEY, objTags.TagAuto3);
                            this.CustomTags.TagAuto3 = objTags.TagAuto3;
                        }
                        if (objTags.TagAuto3Cmd != null)
                        {
                            this.SetConfigurationValue(TAG_AUTO3COMMAND_KEY, objTags.TagAuto3Cmd);
                            this.CustomTags.TagAuto3Cmd = objTags.TagAuto3Cmd;
                        }
                        if (objTags.TagAuto4 != null)
                        {
                            this.SetConfigurationValue(TAG_AUTO4_KEY, objTags.TagAuto4);
                            this.CustomTags.TagAuto4 = objTags.TagAuto4;
                        }
                        if (objTags.TagAuto4Cmd != null)
                        {
                            this.SetConfigurationValue(TAG_AUTO4COMMAND_KEY, objTags.TagAuto4Cmd);
                            this.CustomTags.TagAuto4Cmd = objTags.TagAuto4Cmd;
                        }
                        if (objTags.TagAuto5 != null)
                        {
                            this.SetConfigurationValue(TAG_AUTO5_KEY, objTags.TagAuto5);
                            this.CustomTags.TagAuto5 = objTags.TagAuto5;
                        }
                        if (objTags.TagAuto5Cmd != null)
                        {
                            this.SetConfigurationValue(TAG_AUTO5COMMAND_KEY, objTags.TagAuto5Cmd);
                            this.CustomTags.TagAuto5Cmd = objTags.TagAuto5Cmd;
                        }
                        configurationValuesChanged = true;
                    }
                    break;
                case TAG_1_KEY:
                    if (value is string)
                    {
                        this.SetConfigurationValue(TAG_1_KEY, value.ToString());
                        this.CustomTags.Tag1 = (string)value;
                        configurationValuesChanged = true;
                    }
                    break;
                case TAG_2_KEY:
                    if (value is string)
                    {
                        this.SetConfigurationValue(TAG_2_KEY, value.ToString());
                        this.CustomTags.Tag2 = (string)value;
                        configurationValuesChanged = true;
                    }
                    break;
                case TAG_3_KEY:
                    if (value is string)
                    {
                        this.SetConfigurationValue(TAG_3_KEY, value.ToString());
                        this.CustomTags.Tag3 = (string)value;
                        configurationValuesChanged = true;
                    }
                    break;
                case TAG_4_KEY:
                    if (value is string)
                    {
                        this.SetConfigurationValue(TAG_4_KEY, value.ToString());
                        this.CustomTags.Tag4 = (string)value;
                        configurationValuesChanged = true;
                    }
                    break;
                case TAG_5_KEY:
                    if (value is string)
                    {
                        this.SetConfigurationValue(TAG_5_KEY, value.ToString());
                        this.CustomTags.Tag5 = (string)value;
                        configurationValuesChanged = true;
                    }
                    break;
                case INVENTORY_ENABLED_KEY:
                    if (value is bool)
                    {
                        this.SetConfigurationValue(INVENTORY_ENABLED_KEY, value.ToString());
                        this.InventoryEnabled = (bool)value;
                        configurationValuesChanged = true;
                    }
                    break;
                // HelloSleepMin and HelloSleepMax are stored independently; nothing here keeps the
                // minimum at or below the maximum.
                case HELLO_SLEEP_MAX_KEY:
                    if (value is int)
                    {
                        this.SetConfigurationValue(HELLO_SLEEP_MAX_KEY, value.ToString());
                        this.HelloSleepMax = (int)value;
                        configurationValuesChanged = true;
                    }
                    break;
                case HELLO_SLEEP_MIN_KEY:
                    if (value is int)
                    {
                        this.SetConfigurationValue(HELLO_SLEEP_MIN_KEY, value.ToString());
                        this.HelloSleepMin = (int)value;
                        configurationValuesChanged = true;
                    }
                    break;
                // A non-string value, including null, resets the handler path to its default
                // instead of being ignored. ManagerHandlerURL is not rebuilt here.
                case MANAGER_HANDLER_PATH_KEY:
                    if (value is string)
                    {
                        this.SetConfigurationValue(MANAGER_HANDLER_PATH_KEY, value.ToString());
                        this.ManagerHandlerPath = (string)value;
                    }
                    else
                    {
                        this.SetConfigurationValue(MANAGER_HANDLER_PATH_KEY, MANAGER_HANDLER_PATH_DEFAULT);
                        this.ManagerHandlerPath = MANAGER_HANDLER_PATH_DEFAULT;
                    }
                    break;
                // The stored value and the property receive the bare relative name, not the
                // absolute folder that the initial load builds with GetAbsolutePath.
                case MONITORING_RULES_PATH_KEY:
                    if (value is string)
                    {
                        this.SetConfigurationValue(MONITORING_RULES_PATH_KEY, value.ToString());
                        this.MiletiaMonitoringRulesFolder = (string)value;
                    }
                    else
                    {
                        this.SetConfigurationValue(MONITORING_RULES_PATH_KEY, MONITORING_RULES_PATH_DEFAULT);
                        this.MiletiaMonitoringRulesFolder = MONITORING_RULES_PATH_DEFAULT;
                    }
                    break;
                case PROXY_URL:
                    if (value is string)
                    {
                        this.SetConfigurationValue(PROXY_URL, value.ToString());
                        this.ProxyUrl = (string)value;
                    }
                    break;
                case PROXY_LOGIN:
                    if (value is string)
                    {
                        this.SetConfigurationValue(PROXY_LOGIN, value.ToString());
                        this.ProxyLogin = (string)value;
                    }
                    break;
                case PROXY_PASSWORD:
                    if (value is string)
                    {
                        this.SetConfigurationValue(PROXY_PASSWORD, value.ToString());
                        this.ProxyPassword = (string)value;
                    }
                    break;
                case IDENTIFIER_MODE:
                    if (value is string)
                    {
                        this.SetConfigurationValue(IDENTIFIER_MODE, value.ToString());
                        this.IdentifierMode = (string)value;
                    }
                    break;
                case FILE_TRANSFER_DIRECT_GLOBAL_SPEED_DOWNLOAD_LIMIT_KEY:
                    if (value is int)
                    {
                        this.SetConfigurationValue(FILE_TRANSFER_DIRECT_GLOBAL_SPEED_DOWNLOAD_LIMIT_KEY, value.ToString());
                        this.FileTransferDirectGlobalSpeedDownloadLimit = (int)value;
                    }
                    break;
                case FILE_TRANSFER_DIRECT_GLOBAL_SPEED_UPLOAD_LIMIT_KEY:
                    if (value is int)
                    {
                        this.SetConfigurationValue(FILE_TRANSFER_DIRECT_GLOBAL_SPEED_UPLOAD_LIMIT_KEY, value.ToString());
                        this.FileTransferDirectGlobalSpeedUploadLimit = (int)value;
                    }
                    break;
                case FILE_TRANSFER_DIRECT_SPEED_DOWNLOAD_LIMIT_KEY:
                    if (value is int)
                    {
                        this.SetConfigurationValue(FILE_TRANSFER_DIRECT_SPEED_DOWNLOAD_LIMIT_KEY, value.ToString());
                        this.FileTransferDirectSpeedDownloadLimit = (int)value;
                    }
                    break;
                case FILE_TRANSFER_DIRECT_SPEED_UPLOAD_LIMIT_KEY:
                    if (value is int)
                    {
                        this.SetConfigurationValue(FILE_TRANSFER_DIRECT_SPEED_UPLOAD_LIMIT_KEY, value.ToString());
                        this.FileTransferDirectSpeedUploadLimit = (int)value;
                    }
                    break;
                case IS_ENROLLED_KEY:
                    if (value is bool)
                    {
                        this.SetConfigurationValue(IS_ENROLLED_KEY, value.ToString());
                        this.IsEnrolled = (bool)value;
                    }
                    break;
                case LAST_IDENTITY_KEY:
                    // Any string is stored, an empty one included, and the same text becomes
                    // SavedHash.
                    if (value is string)
                    {
                        SetConfigurationValue(LAST_IDENTITY_KEY, (string)value);
                        this.SavedHash = (string)value;
                    }
                    break;
                // Guid.Empty is never written, so an identifier already stored cannot be cleared
                // through this method.
                case REMOTE_IDENTIFIER:
                    if (value is Guid)
                    {
                        if ((Guid)value != Guid.Empty)
                        {
                            // Guid.ToString writes the hyphenated 8-4-4-4-12 form, which
                            // Guid.Parse reads back on the next load.
                            SetConfigurationValue(REMOTE_IDENTIFIER, value.ToString());
                            this.RemoteID = (Guid)value;
                        }
                    }
                    break;
                case FIREWALL_HASH_KEY:
                    if (value is string)
                    {
                        this.SetConfigurationValue(FIREWALL_HASH_KEY, (string)value);
                        this.FirewallHash = (string)value;
                    }
                    break;
            }
            // true comes only from the cases that set the flag. The other cases write their value
            // but still return false, as do an unknown key and a rejected value.
            return configurationValuesChanged;
        }

        /// <summary>
        /// Builds a new CustomTags from the settings; the CustomTags property is not replaced here.
        /// With reloadConfigFile set, the file is loaded again first, so edits saved by
        /// SetConfigurationValue become visible. The load is done without a backup, so a reread
        /// never replaces the backup.
        /// </summary>
        public CustomTags RefreshTags(bool reloadConfigFile = false)
        {
            if (reloadConfigFile)
            {
                // When the reload succeeds, the new collection also serves every later GetValue
                // call, not only these tags; a failure throws ApplicationException before any tag
                // is read.
                this.LoadConfigurationFile(doBackup: false);
            }

            // Every member comes back as a string, empty when the key is absent and never null, so
            // passing this object straight to the Tags case would write every tag key.
            CustomTags tags = new CustomTags()
            {
                Tag1 = this.GetValue<string>(TAG_1_KEY, string.Empty),
                Tag2 = this.GetValue<string>(TAG_2_KEY, string.Empty),
                Tag3 = this.GetValue<string>(TAG_3_KEY, string.Empty),
                Tag4 = this.GetValue<string>(TAG_4_KEY, string.Empty),
                Tag5 = this.GetValue<string>(TAG_5_KEY, string.Empty),
                TagAuto1 = this.GetValue<string>(TAG_AUTO1_KEY, string.Empty),
                TagAuto1Cmd = this.GetValue<string>(TAG_AUTO1COMMAND_KEY, string.Empty),
                TagAuto2 = this.GetValue<string>(TAG_AUTO2_KEY, string.Empty),
                TagAuto2Cmd = this.GetValue<string>(TAG_AUTO2COMMAND_KEY, string.Empty),
                TagAuto3 = this.GetValue<string>(TAG_AUTO3_KEY, string.Empty),
                TagAuto3Cmd = this.GetValue<string>(TAG_AUTO3COMMAND_KEY, string.Empty),
                TagAuto4 = this.GetValue<string>(TAG_AUTO4_KEY, string.Empty),
                TagAuto4Cmd = this.GetValue<string>(TAG_AUTO4COMMAND_KEY, string.Empty),
                TagAuto5 = this.GetValue<string>(TAG_AUTO5_KEY, string.Empty),
                TagAuto5Cmd = this.GetValue<string>(TAG_AUTO5COMMAND_KEY, string.Empty)
            };
            return tags;
        }

        /// <summary>
        /// Applies setup.dat, resolved against the current directory, only on an agent that is not
        /// yet enrolled. The file is deleted in every case, including when the agent is enrolled
        /// and when parsing or applying fails, so it is used at most once. Errors are logged, not
        /// thrown.
        /// </summary>
        public void FindAndApplyCustomSetup()
        {
            FileInfo file = null;

            try
            {
                // The name is relative, so the file is looked up in the process's current
                // directory, the same place as Miletia.config.
                file = new FileInfo("setup.dat");
                // IsEnrolled is the value read at load or last set through UpdateConfiguration;
                // the file is not reread here.
                if (this.IsEnrolled || !file.Exists)
                    return;
                this._logger.Info("Custom setup file found, try to load custom configuration");
                string data;
                // The using block closes the file before the finally block deletes it; a handle
                // still open would make Delete fail.
                using (StreamReader reader = new StreamReader(file.OpenRead()))
                    data = reader.ReadToEnd();

                this.ProcessCustomSetupData(data);
                this._logger.Info("Custom configuration successfully loaded from custom setup");
            }
            catch (Exception ex)
            {
                this._logger.Error("An error occurs while loading custom setup file", ex);
            }
            finally
            {
                // Exists returns the state FileInfo cached at the earlier check, so a file that
                // was found is deleted whatever happened in between. An exception from Delete lies
                // outside the catch and reaches the caller.
                if (file != null && file.Exists)
                {
                    file.Delete();
                }
            }
        }

        /// <summary>
        /// Decrypts the data, parses it as JSON and applies the URL, proxy and tags in that order.
        /// If the URL step throws, nothing after it is applied. Empty input, empty decrypted text
        /// or a null model throw before anything is changed.
        /// </summary>
        private void ProcessCustomSetupData(string data)
        {
            if (string.IsNullOrWhiteSpace(data))
                throw new CustomException("Empty setup data");

            string decrypt = Utils.Utils.DecryptString(data);
            if (string.IsNullOrWhiteSpace(decrypt))
                throw new CustomException("Empty decrypted setup data");

            // Malformed JSON makes Json.NET throw, and FindAndApplyCustomSetup logs it; JSON text
            // that is just null gives a null model and the exception below.
            AutoSetupModel model = Newtonsoft.Json.JsonConvert.DeserializeObject<AutoSetupModel>(decrypt);
            if (model == null)
                throw new CustomException("No setup data found");

            this.UpdateManagerUrl(model.DNS);
            // Proxy fields absent from the model arrive as null, fail the string check in
            // UpdateConfiguration, and leave the current values in place.
            this.UpdateConfiguration(AgentConfigurationKey.ProxyUrl, model.ProxyServer);
            this.UpdateConfiguration(AgentConfigurationKey.ProxyLogin, model.ProxyLogin);
            this.UpdateConfiguration(AgentConfigurationKey.ProxyPassword, model.ProxyPassword);

            // Only the tags and the auto-tag commands are filled. The TagAuto names stay null, so
            // the update below leaves their stored values unchanged.
            CustomTags tags = new CustomTags()
            {
                Tag1 = model.Tag1,
                Tag2 = model.Tag2,
                Tag3 = model.Tag3,
                Tag4 = model.Tag4,
                Tag5 = model.Tag5,
                TagAuto1Cmd = model.TagDynamic1,
                TagAuto2Cmd = model.TagDynamic2,
                TagAuto3Cmd = model.TagDynamic3,
                TagAuto4Cmd = model.TagDynamic4,
                TagAuto5Cmd = model.TagDynamic5
            };
            // The Tags case writes only the non-null members, so tags absent from the model keep
            // their stored values, and each written member is a separate read and save of the
            // file.
            this.UpdateConfiguration(AgentConfigurationKey.Tags, tags);
        }
    }
}
