/*
 * Maps the UWF variant of the write filter as a joined subclass of WriteFilterPoco, with its own
 * table wp_writefilter_uwf. It covers the same kinds of cache and memory settings as the FBWF map
 * and adds registry exclusions, a filter type and a HORM flag.
 */
namespace Miletia.Dao.Mapping.Config
{
    using FluentNHibernate.Mapping;
    using Miletia.Dao.Utils;
    using Miletia.Manager.Common.Domain.Config;

    /// <summary>
    /// The write filter uwf map.
    /// </summary>
    internal class WriteFilterUwfMap : SubclassMap<WriteFilterUwfPoco>
    {
        #region Constructors and Destructors
        /// <summary>
        /// suffixe name
        /// </summary>
        private const string suffixe = "writefilter_uwf";
        /// <summary>
        /// Initializes a new instance of the <see cref="WriteFilterUwfMap"/> class.
        ///     Construct for WriteFilterUwfMap
        /// </summary>
        public WriteFilterUwfMap()
        {
            // Rows here share their key with the base wp_writefilter row, so a UWF filter is read
            // and written across both tables.
            this.Table("wp_writefilter_uwf");

            // Each list is stored as a single serialized column through
            // SchemaUtils.CustomSerializable.
            SchemaUtils.CustomSerializable(this.Map(x => x.CacheFileList));
            this.Map(x => x.CacheSize);
            this.Map(x => x.CacheSizeTotal);
            SchemaUtils.CustomSerializable(this.Map(x => x.ExclusionList));
            // Registry exclusions are stored separately from file exclusions, which gives this map
            // its two extra list columns.
            SchemaUtils.CustomSerializable(this.Map(x => x.ExclusionListReg));
            SchemaUtils.CustomSerializable(this.Map(x => x.CurrentSessionFileExclusions));
            SchemaUtils.CustomSerializable(this.Map(x => x.NextSessionFileExclusions));
            // As with the file lists, registry exclusions are kept for the current session and for
            // the next session.
            SchemaUtils.CustomSerializable(this.Map(x => x.CurrentSessionRegistryExclusions));
            SchemaUtils.CustomSerializable(this.Map(x => x.NextSessionRegistryExclusions));
            // From here on, every property is mapped as a plain column with default naming.
            this.Map(x => x.LowMemoryCritical);
            this.Map(x => x.LowMemoryWarning);
            this.Map(x => x.SetCacheSize);
            this.Map(x => x.TimeBeforeReboot);
            this.Map(x => x.VolumeName);
            // Both FilterType and HormEnabled are plain columns here, with no counterpart in
            // WriteFilterFbwfMap.
            this.Map(x => x.FilterType);
            this.Map(x => x.HormEnabled);
        }

        #endregion
    }
}
