using System;
using System.Collections.Generic;

namespace Miletia.Common.Models.WriteFilter
{
    /// <summary>
    /// Model for the FBWF write filter. The constructor only sets the type tag, so ExclusionList,
    /// FileExclusions and CacheFileList stay null until a sender fills them.
    /// </summary>
    [Serializable]
    public class WriteFilterFBWFModel : Common.WriteFilterModel
    {
        /// <summary>
        /// Value written into the inherited Type; readers of Type compare against this string.
        /// </summary>
        public const string FBWF = "FBWF";

        public WriteFilterFBWFModel()
        {
            // Only the tag is set here. The nested lists are not created, unlike
            // WriteFilterExclusions, which creates its own lists.
            Type = FBWF;
        }

        /// <summary>
        /// Gets or sets the action extended.
        /// </summary>
        /// <value>
        /// The action extended.
        /// </value>
        public WriteFilterFBWFActions ActionExtended { get; set; }

        /// <summary>
        /// Gets or sets the name of the volume.
        /// </summary>
        /// <value>
        /// The name of the volume.
        /// </value>
        public string VolumeName { get; set; }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the exclusion list.
        /// </summary>
        /// <value>
        /// The exclusion list.
        /// </value>
        [Obsolete("This property is obsolete for version greater or equal than 2.12", false)]
        public List<string> ExclusionList { get; set; }

        /// <summary>
        /// The file exclusions
        /// </summary>
        public WriteFilterExclusions FileExclusions { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether other writefilter is activated or not.
        /// </summary>
        /// <value>
        /// <c>true</c> if [other writefilter activated]; otherwise, <c>false</c>.
        /// </value>
        public bool OtherWFActivated { get; set; }

        /// <summary>
        /// Gets or sets the cache file list.
        /// </summary>
        /// <value>
        /// The cache file list.
        /// </value>
        public List<string> CacheFileList { get; set; }
        /// <summary>
        /// Gets or sets the size of the cache.
        /// </summary>
        /// <value>
        /// The size of the cache.
        /// </value>
        public long CacheSize { get; set; }

        /// <summary>
        /// Gets or sets the low memory warning.
        /// </summary>
        /// <value>
        /// The low memory warning.
        /// </value>
        public int LowMemoryWarning { get; set; }

        /// <summary>
        /// Gets or sets the low memory critical.
        /// </summary>
        /// <value>
        /// The low memory critical.
        /// </value>
        public int LowMemoryCritical { get; set; }

        /// <summary>
        /// Gets or sets the time before reboot.
        /// </summary>
        /// <value>
        /// The time before reboot.
        /// </value>
        public int TimeBeforeReboot { get; set; }

        /// <summary>
        /// Gets or sets the size of the cache total.
        /// </summary>
        /// <value>
        /// The size of the cache total.
        /// </value>
        public long CacheSizeTotal { get; set; }

        /// <summary>
        /// Gets or sets the size of the set cache.
        /// </summary>
        /// <value>
        /// The size of the set cache.
        /// </value>
        public long SetCacheSize { get; set; }
    }
}
