/*
 * Converts a DateTime into fractional milliseconds since the Unix epoch.
 */
using System;

namespace Miletia.Controllers.Web.Common
{
    public static class UtilsExtensions
    {
        /// <summary>
        /// Milliseconds since 1970-01-01 UTC; for example 1970-01-02 00:00 UTC gives 86400000.
        /// </summary>
        public static double UnixTicks(this DateTime dt)
        {
            DateTime epoch = new DateTime(1970, 1, 1);
            // Utc values pass through unchanged, while Local and Unspecified values are shifted
            // from local time.
            DateTime utc = dt.ToUniversalTime();
            TimeSpan ts = new TimeSpan(utc.Ticks - epoch.Ticks);
            // Negative before 1970.
            return ts.TotalMilliseconds;
        }
    }
}
