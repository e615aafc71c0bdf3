/*
 * Values are ordered from one day to three months, with None last, and each member's integer is
 * set explicitly.
 */
namespace Miletia.Web.Manager.Pulse
{
    /// <summary>
    /// The possible elements for defining the refresh frequency of the alerts of health.
    /// </summary>
    public enum AlertSchedule : int
    {
        OneDay = 0,
        TwoDays = 1,
        OneWeek = 2,
        TwoWeeks = 3,
        OneMonth = 4,
        ThreeMonths = 5,
        None = 6
    }
}
