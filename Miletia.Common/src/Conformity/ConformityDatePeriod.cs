namespace Miletia.Common.Conformity
{
    /// <summary>
    /// Determines how many days before today should we look before evaluating the conformity
    /// </summary>
    public enum ConformityDatePeriod
    {
        /// <summary>
        /// Target gets/don't get an incident based on condition occurred on the same day, starting at midnight
        /// </summary>
        Today = 0,
        
        /// <summary>
        /// Target gets/don't get an incident based on condition occurred during the last 24 hours
        /// </summary>
        OneDay = 1,
        
        /// <summary>
        /// Target gets/don't get an incident based on condition occurred during the last 48 hours
        /// </summary>
        TwoDays = 2,
        
        /// <summary>
        /// Target gets/don't get an incident based on condition occurred during the last 72 hours
        /// </summary>
        ThreeDays = 3,
        
        /// <summary>
        /// Target gets/don't get an incident based on condition occurred during the last 7 days
        /// </summary>
        OneWeek = 4,
        
        /// <summary>
        /// Target gets/don't get an incident based on condition occurred during the last 14 days
        /// </summary>
        TwoWeeks = 5,
        
        /// <summary>
        /// Target gets/don't get an incident based on condition occurred during the last 30 days
        /// </summary>
        OneMonth = 6,
        
        /// <summary>
        /// Target gets/don't get an incident based on condition occurred during the last 365 days
        /// </summary>
        OneYear = 7,

        /// <summary>
        /// Dont' use this period
        /// </summary>
        None = 8,

        // Names the conformity engine uses for the periods above; same values.
        Yesterday = OneDay,
        TwoDaysAgo = TwoDays,
        ThreeDaysAgo = ThreeDays,
        SevenDaysAgo = OneWeek,
        FourteenDaysAgo = TwoWeeks,
        ThirtyDaysAgo = OneMonth,
        OneYearAgo = OneYear
    }
}
