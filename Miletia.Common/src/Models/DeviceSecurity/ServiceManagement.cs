namespace Miletia.Common.Models.DeviceSecurity
{
    /// <summary>
    /// Action on a service.
    /// </summary>
    public enum ServiceManagement
    {
        Start,
        Stop,
        Restart
    }
}
