namespace Miletia.Manager.Common.Domain.Common
{
    /// <summary>
    /// None disables the schedule; the other values run from one day to three months.
    /// </summary>
    public enum AlertSchedule
    {
        None = 0,
        OneDay = 1,
        TwoDays = 2,
        OneWeek = 3,
        TwoWeeks = 4,
        OneMonth = 5,
        ThreeMonths = 6,
        // Names the pulse mails use for the same windows.
        TwoDay = TwoDays,
        TwoWeek = TwoWeeks,
        ThreeMonth = ThreeMonths
    }
}
