namespace Miletia.Common.Models.DeviceConfiguration
{
    /// <summary>
    /// Join a domain or a workgroup.
    /// </summary>
    public enum JoinDomainType
    {
        Domain,
        Workgroup
    }
}
