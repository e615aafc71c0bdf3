namespace Miletia.Manager.Common.Domain.Config
{
    using System;
    using System.Collections.Generic;

    using Miletia.Common.Models.WriteFilter;

    /// <summary>
    /// Custom poco that allows the driverack to get the exclusion list DataTable
    /// Because there's no automatic support for "DataTable" with NHibernate
    /// </summary>
    [Serializable]
    public class WriteFilterFbwfPoco : WriteFilterPoco
    {
        /// <summary>
        /// path of the volume name (C:\...) of the file system to be filtered.
        /// </summary>
        public virtual string VolumeName { get; set; }
        
        /// <summary>
        /// holds a list of paths that should be excluded for the next FBWF session
        /// </summary>
        [Obsolete("This property is obsolete for version greater or equal than 2.12")]
        public virtual List<string> ExclusionList { get; set; }

        /// <summary>
        /// holds a list of path that should be excluded for the current FBWF session
        /// </summary>
        public virtual List<string> CurrentSessionFileExclusions { get; set; }

        /// <summary>
        /// holds a list of paths that should be excluded for the next FBWF session
        /// </summary>
        public virtual List<string> NextSessionFileExclusions { get; set; }

        /// <summary>
        /// List of cached files reported for the filter.
        /// </summary>
        public virtual List<string> CacheFileList { get; set; }

        /// <summary>
        /// The overall cache size for FBWF.
        /// </summary>
        public virtual long CacheSize { get; set; }

        /// <summary>
        /// Memory Low warning level in MB
        /// </summary>
        public virtual int LowMemoryWarning { get; set; }

        /// <summary>
        /// Memory Low critical level in MB
        /// </summary>
        public virtual int LowMemoryCritical { get; set; }

        /// <summary>
        /// time in second before reboot
        /// </summary>
        public virtual int TimeBeforeReboot { get; set; }

        /// <summary>
        /// The overall cache size for FBWF.
        /// </summary>
        public virtual long CacheSizeTotal { get; set; }

        /// <summary>
        /// The next session cache size for FBWF.
        /// </summary>
        public virtual long SetCacheSize { get; set; }
    }
}
