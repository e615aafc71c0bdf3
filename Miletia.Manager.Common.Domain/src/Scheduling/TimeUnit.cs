/*
 * Scheduling time units from Minute 1 to Year 6, with None 0.
 */
using System;

namespace Miletia.Manager.Common.Domain.Scheduling
{
    [Serializable]
    public enum TimeUnit
    {
        None = 0,
        Minute = 1,
        Hour = 2,
        Day = 3,
        Week = 4,
        Month = 5,
        Year = 6
    }
}
