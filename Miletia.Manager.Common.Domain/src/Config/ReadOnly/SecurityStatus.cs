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
        Good = 3,
        // Names used by callers: the same states under other names keep their stored numbers,
        // other states follow.
        Ok = Good,
        Healthy = Good,
        NeedsAttention = Poor,
        NoData = Unknown,
        Error = 4,
        Warning = 5
    }
}
