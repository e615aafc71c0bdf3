/*
 * A time zone entry with Windows and Linux codes, display text, title and UTC offset, plus a
 * comparer that orders entries by offset alone.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Common.Models.DeviceConfiguration
{
    [Serializable()]
    public class TimeZoneModel
    {
        public String WindowsCode { get; set; }
        public String LinuxCode { get; set; }
        public String Display { get; set; }
        public String Title { get; set; }
        public Double Utc { get; set; }
    }

    public class TimeZoneModelComparer : IComparer<TimeZoneModel>
    {
        #region IComparer<TimeZone> Members

        /// <summary>
        /// Returns 1, -1 or 0 from Utc only, so two zones at +1.0 compare equal whatever their
        /// names; a NaN offset also yields 0.
        /// </summary>
        public int Compare(TimeZoneModel x, TimeZoneModel y)
        {
            var comparison = 0;
            if (x.Utc > y.Utc)
            {
                comparison = 1;
            }
            else
            {
                if (x.Utc < y.Utc) comparison = -1;
            }

            return comparison;
        }

        #endregion
    }
}
