namespace Miletia.Common.Windows
{
    /// <summary>
    /// Indicates a join status within the network.
    /// </summary>
    public enum NetJoinStatus
    {
        /// <summary>
        /// Zero is the unknown state and also the default of an unset field.
        /// </summary>
        NetSetupUnknownStatus = 0,
        NetSetupUnjoined = 1,
        NetSetupWorkgroupName = 2,
        NetSetupDomainName = 3
    }
}
