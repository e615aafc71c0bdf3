/*
 * Recurrence units Second 1 to Year 6; there is no Week and no zero member.
 */
namespace Miletia.Manager.Common.Domain.Tasks
{
    public enum RecurrentUnit
    {
        Second = 1,
        Minute = 2,
        Hour = 3,
        Day = 4,
        Month = 5,
        Year = 6
    }
}
