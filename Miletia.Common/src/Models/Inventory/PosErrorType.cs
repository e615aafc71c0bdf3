namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// Why a point of service device could not be read.
    /// </summary>
    public enum PosErrorType
    {
        NoError,
        Unknown,
        NOTFOUND,
        INSTANTIATION,
        CLAIM,
        HEALTHCHECK,
        RETRIEVE_STATISTICS,
        DeviceNotFoundAtFirst,
        DeviceFoundNotAvailable,
        DeviceInError,
        DeviceHealthCheckFailed,
        StatisticsNotAvailable
    }
}
