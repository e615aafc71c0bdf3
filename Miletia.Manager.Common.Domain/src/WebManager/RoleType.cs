namespace Miletia.Manager.Common.Domain.WebManager
{
    /// <summary>
    /// Kind of a role, stored with the role; Standard is zero.
    /// </summary>
    public enum RoleType
    {
        Standard = 0,
        MonitorOnly = 1
    }
}
