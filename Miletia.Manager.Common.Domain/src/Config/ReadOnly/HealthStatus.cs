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
        Good = 3,
        // Colours used by callers for the same states; Blue follows.
        Green = Good,
        Orange = Warning,
        Blue = 4
    }
}
