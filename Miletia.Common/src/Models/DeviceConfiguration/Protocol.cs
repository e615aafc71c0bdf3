namespace Miletia.Common.Models.DeviceConfiguration
{
    /// <summary>
    /// Proxy protocol.
    /// </summary>
    public enum Protocol
    {
        Http,
        Https,
        Ftp,
        Socks
    }
}
