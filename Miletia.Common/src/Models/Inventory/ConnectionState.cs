namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// Link state of a point of service device.
    /// </summary>
    public enum ConnectionState
    {
        Unknown,
        Connected,
        Disconnected
    }
}
