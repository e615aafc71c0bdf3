using System;
using System.Collections.Generic;

namespace Miletia.Common.Models.WriteFilter
{
    /// <summary>
    /// Model for the UWF write filter. The constructor sets the type tag and a RAM overlay. The
    /// exclusion objects and lists are left null, so readers must handle their absence.
    /// </summary>
    [Serializable]
    public class WriteFilterUWFModel : Common.WriteFilterModel
    {
        /// <summary>
        /// Value written into the inherited Type; readers of Type compare against this string.
        /// </summary>
        public const string UWF = "UWF";

        public WriteFilterUWFModel()
        {
            Type = UWF;
            // Default overlay is RAM unless the sender overrides it.
            OverlayType = UwfOverlayType.UWF_RAM;
        }

        /// <summary>
        /// Gets or sets the type of the uwf.
        /// </summary>
        /// <value>
        /// The type of the uwf.
        /// </value>
        public UwfOverlayType OverlayType { get; set; }

        /// <summary>
        /// Gets or sets the action extended.
        /// </summary>
        /// <value>
        /// The action extended.
        /// </value>
        public WriteFilterUWFActions ActionExtended { get; set; }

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
        /// Gets or sets the exclusion list reg.
        /// </summary>
        /// <value>
        /// The exclusion list reg.
        /// </value>
        [Obsolete("This property is obsolete for version greater or equal than 2.12", false)]
        public List<string> ExclusionListReg { get; set; }

        /// <summary>
        /// The file exclusions.
        /// </summary>
        public WriteFilterExclusions FileExclusions { get; set; }

        /// <summary>
        /// The registry exclusions.
        /// </summary>
        public WriteFilterExclusions RegistryExclusions { get; set; }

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
        /// Gets or sets a value indicating whether [get cache files list].
        /// </summary>
        /// <value>
        /// <c>true</c> if [get cache files list]; otherwise, <c>false</c>.
        /// </value>
        public bool GetCacheFilesList { get; set; }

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

        /// <summary>
        /// Gets or sets whether the Hard Overlay (HORM) is enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if [horm enabled]; otherwise, <c>false</c>.
        /// </value>
        public bool HormEnabled { get; set; }
    }
}
