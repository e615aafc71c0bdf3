namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
    /// <summary>
    /// Unknown is zero, and NotMonitored differs from Poor.
    /// </summary>
    public enum SecurityStatus
    {
        Unknown = 0,
        NotMonitored = 1,
        Poor = 2,
        Good = 3
    }
}
