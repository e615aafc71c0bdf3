/*
 * Callback shapes for NTP sync results: failure, and success with clock and offset deltas.
 */
using System;

namespace Miletia.Toolkit.Time
{
    public delegate void TimeSyncFailedEvent();

    public delegate void TimeSyncSucceedEvent(TimeSpan internalDelta, TimeSpan ntpDelta);
}
