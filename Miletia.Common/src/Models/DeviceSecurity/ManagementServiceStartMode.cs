namespace Miletia.Common.Models.DeviceSecurity
{
    /// <summary>
    /// Start mode of a service.
    /// </summary>
    public enum ManagementServiceStartMode
    {
        Automatic,
        Manual,
        Disabled
    }
}
