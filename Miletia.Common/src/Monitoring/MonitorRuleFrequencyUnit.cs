namespace Miletia.Common.Monitoring
{
    /// <summary>
    /// Monitor Rule - Define the frequency we want to play a rule
    /// </summary>
    public enum MonitorRuleFrequencyUnit
    {
        /// <summary>
        /// Seconds
        /// </summary>
        Second = 1,
        /// <summary>
        /// Minutes
        /// </summary>
        Minute = 2,
        /// <summary>
        /// Hours
        /// </summary>
        Hour = 3,
        /// <summary>
        /// Days
        /// </summary>
        Day = 4,
        /// <summary>
        /// Months
        /// </summary>
        Month = 5,
        /// <summary>
        /// Years
        /// </summary>
        Year = 6,
        /// <summary>
        /// Immediate
        /// </summary>
        Now,

        // Plural names the manager uses; same values.
        Seconds = Second,
        Minutes = Minute,
        Hours = Hour,
        Days = Day
    }

}
