/*
 * Lists the named settings keys an agent configuration can be updated by.
 * IAgentConfiguration.UpdateConfiguration takes these keys.
 */
namespace Miletia.Common.Agent
{
    /// <summary>
    /// No member has an explicit value, so each gets its position: SynchronisationPort is 0,
    /// EnlistmentPort 1, and so on. Inserting or reordering a member changes the number of every
    /// member after it.
    /// </summary>
    public enum AgentConfigurationKey
    {
        SynchronisationPort,
        EnlistmentPort,
        PulseDelay,
        ManagerHandlerURL,
        SynchronisationEnabled,
        EnlistmentEnabled,
        PulseEnabled,
        ScriptPath,
        ParamPath,
        LocalFolderPath,
        ConnectionsPath,
        ImageVersion,
        ProfilVersion,
        FtpFileInfo,
        FtpUpdateAutoEnabled,
        VncPromptUser,
        Tags,
        //ftp
        FtpAddress,
        FtpPort,
        FtpLogin,
        FtpPassword,
        FtpPath,
        // fbwf
        FbwfLowMemoryWarning,
        FbwfLowMemoryCritical,
        FbwfTimeBeforeReboot,
        // uwf
        UwfLowMemoryWarning,
        UwfLowMemoryCritical,
        UwfTimeBeforeReboot,
        /// <summary>
        /// The members from here on are not part of the uwf group above. They only continue the
        /// numbering.
        /// </summary>
        InventoryEnabled,
        HelloSleepMin,
        HelloSleepMax,
        CompressResourcesEnabled,
        ManagerHandlerPath,
        MonitoringRulesPath,
        ProxyUrl,
        ProxyLogin,
        ProxyPassword,
        DNSName,
        DNSNameEnabled,
        IdentifierMode,
        IsEnrolled,
        FileTransferDirectGlobalDownloadSpeed,
        FileTransferDirectGlobalUploadSpeed,
        FileTransferDirectDownloadSpeed,
        FileTransferDirectUploadSpeed,
        MonitoringServicesRunningExclude,
        MonitoringApplicationsRunningExclude,
        MonitoringApplicationsInstalledExclude,
        PluginsFolder,
        SavedHash,
        RemoteID,
        FirewallHash,
        UpdateAgentDownloadLocation
    }
}
