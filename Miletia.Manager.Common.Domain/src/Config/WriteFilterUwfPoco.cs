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
    public class WriteFilterUwfPoco : WriteFilterPoco
    {
        /// <summary>
        /// path of the volume name (C:\...) of the file system to be filtered.
        /// </summary>
        public virtual string VolumeName { get; set; }

        /// <summary>
        /// holds a list of paths that should be excluded for the next UWF session
        /// </summary>
        [Obsolete("This property is obsolete for version greater or equal than 2.12")]
        public virtual List<string> ExclusionList { get; set; }

        /// <summary>
        /// holds a list of paths that can contain regular expression to match path that should be excluded for the next UWF session
        /// </summary>
        [Obsolete("This property is obsolete for version greater or equal than 2.12")]
        public virtual List<string> ExclusionListReg { get; set; }

        /// <summary>
        /// holds a list of path that should be excluded for the current UWF session
        /// </summary>
        public virtual List<string> CurrentSessionFileExclusions { get; set; }

        /// <summary>
        /// holds a list of paths that should be excluded for the next UWF session
        /// </summary>
        public virtual List<string> NextSessionFileExclusions { get; set; }

        /// <summary>
        /// holds a list of registry paths that should be excluded for the current UWF session
        /// </summary>
        public virtual List<string> CurrentSessionRegistryExclusions { get; set; }

        /// <summary>
        /// holds a liste of registry paths that should be excluded for he next UWF session
        /// </summary>
        public virtual List<string> NextSessionRegistryExclusions { get; set; }

        /// <summary>
        /// List of cached files reported for the filter.
        /// </summary>
        public virtual List<string> CacheFileList { get; set; }

        /// <summary>
        /// The current cache size for UWF.
        /// </summary>
        public virtual long CacheSize { get; set; }

        /// <summary>
        /// A value that represent the UWF Filter type
        /// </summary>
        public virtual int FilterType { get; set; }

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
        /// The overall cache size.
        /// </summary>
        public virtual long CacheSizeTotal { get; set; }

        /// <summary>
        /// The next session cache size for Uwf.
        /// </summary>
        public virtual long SetCacheSize { get; set; }

        /// <summary>
        /// True if HORM enabled : false if not
        /// </summary>
        public virtual bool HormEnabled { get; set; }
    }
}
