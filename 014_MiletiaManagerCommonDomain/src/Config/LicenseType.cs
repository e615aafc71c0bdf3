namespace Miletia.Manager.Common.Domain.Config
{
    /// <summary>
    /// Manager takes the implicit value 1.
    /// </summary>
    public enum LicenseType
    {
        Embedded = 0,
        Manager
    }
}
