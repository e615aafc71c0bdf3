namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
    /// <summary>
    /// Higher values are healthier, from Critical at 1 to Good at 3.
    /// </summary>
    public enum HealthStatus
    {
        Unknown = 0,
        Critical = 1,
        Warning = 2,
        Good = 3
    }
}
