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
            DateTime d1 = new DateTime(1970, 1, 1);
            DateTime d2 = dt.ToUniversalTime();
            TimeSpan ts = new TimeSpan(d2.Ticks - d1.Ticks);
            return ts.TotalMilliseconds;
        }
    }
}
