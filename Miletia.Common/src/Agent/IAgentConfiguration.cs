/*
 * Declares the agent's full configuration contract, with feature flags and two parameterless
 * delegates for API key events. IAgentConfiguration extends the base settings with paths, manager
 * URL, FTP, write-filter thresholds, proxy, tags, transfer speed limits, monitoring exclusions and
 * peer-to-peer values. Most members are read-only. Changes go through the few setters,
 * UpdateManagerUrl, RefreshTags or UpdateConfiguration, which takes an AgentConfigurationKey and
 * an untyped value and returns a bool.
 */
using Miletia.Common.Agent.Groups;
using System;

namespace Miletia.Common.Agent
{
    [Flags]
    [Serializable]
    public enum AgentFeatures
    {
        /// <summary>
        /// None and NONE are both 0, and All equals PatchManagement (1). Enum.ToString for a value
        /// shared by several names may return any one of them.
        /// </summary>
        None = 0,
        PatchManagement = 1,
        All = PatchManagement,
        NONE = None
    }

    public delegate void ApiKeyChangedHandler();

    public delegate void ApiKeyInitializedHandler();

    public interface IAgentConfiguration : IAgentConfigurationBase
    {
        bool SynchronisationEnabled { get; }
        bool EnlistmentEnabled { get; }
        bool PulseEnabled { get; set; }
        string ParamPath { get; }
        string LocalFolderPath { get; }
        bool TrayEnabled { get; set; }
        Uri ManagerHandlerURL { get; set; }
        string ManagerHandlerPath { get; set; }
        string MiletiaConnectionFolder { get; }
        string MiletiaMonitoringRulesFolder { get; }
        string ImageVersion { get; }
        string ProfilVersion { get; }
        string FtpFileInfo { get; }
        string FtpAddress { get; }
        string FtpPort { get; }
        string FtpLogin { get; }
        string FtpPassword { get; }
        string FtpPath { get; }
        string FbwfLowMemoryWarning { get; }
        string FbwfLowMemoryCritical { get; }
        string FbwfTimeBeforeReboot { get; }
        string UwfLowMemoryWarning { get; }
        string UwfLowMemoryCritical { get; }
        string UwfTimeBeforeReboot { get; }
        bool FtpUpdateAutoEnabled { get; }
        bool IsEnrolled { get; }
        bool DNSNameEnabled { get; }
        string DNSName { get; }
        bool VncPromptUser { get; }
        CustomTags CustomTags { get; set; }
        string ProxyUrl { get; }
        string ProxyLogin { get; }
        string ProxyPassword { get; }
        string IdentifierMode { get; set; }


        /// <summary>
        /// With reloadConfigFile left at its default of false, callers get whatever refresh the
        /// implementation does without reloading the file.
        /// </summary>
        CustomTags RefreshTags(bool reloadConfigFile = false);
        void UpdateManagerUrl(string url);

        /// <summary>
        /// The value is untyped, so the implementation must accept whatever type fits the given
        /// key.
        /// </summary>
        bool UpdateConfiguration(AgentConfigurationKey configurationKey, object value);


        /// <summary>
        /// Upload speed
        /// </summary>
        int FileTransferDirectGlobalSpeedUploadLimit { get; }
        /// <summary>
        /// Download speed
        /// </summary>
        int FileTransferDirectGlobalSpeedDownloadLimit { get; }
        /// <summary>
        /// Upload speed
        /// </summary>
        int FileTransferDirectSpeedUploadLimit { get; }
        /// <summary>
        /// Download speed
        /// </summary>
        int FileTransferDirectSpeedDownloadLimit { get; }
        /// <summary>
        /// Whether downloads may come from other agents (distributed transfer).
        /// </summary>
        bool FileTransferDistributedEnabled { get; }
        /// <summary>
        /// Port of the agent's local web listener.
        /// </summary>
        int WebAgentPort { get; }
        /// <summary>
        /// Same as ManagerHandlerURL.
        /// </summary>
        Uri ManagerHandlerUrl { get; }
        string MonitoringServicesRunningExcludes { get; }
        string MonitoringApplicationsRunningExcludes { get; }
        string MonitoringApplicationsInstalledExcludes { get; }
        string PluginsFolder { get; }
        string SavedHash { get; set; }
        Guid RemoteID { get; set; }
        string FirewallHash { get; set; }
        bool P2pStatus { get; set; }
        /// <summary>
        /// P2pStatus and P2pPort can be set as well as read, unlike most settings here.
        /// </summary>
        int P2pPort { get; set; }
    }
}
