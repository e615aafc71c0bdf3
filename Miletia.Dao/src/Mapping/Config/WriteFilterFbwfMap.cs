/*
 * Maps the FBWF variant of the write filter as a subclass of WriteFilterPoco, with its own table
 * wp_writefilter_fbwf. Loading or saving one touches both the base wp_writefilter row and this
 * row. The file lists are stored through SchemaUtils.CustomSerializable, and the remaining
 * settings are plain columns.
 */
namespace Miletia.Dao.Mapping.Config
{
    using FluentNHibernate.Mapping;
    using Miletia.Dao.Utils;
    using Miletia.Manager.Common.Domain.Config;

    /// <summary>
    ///     The write filter fbwf map.
    /// </summary>
    internal sealed class WriteFilterFbwfMap : SubclassMap<WriteFilterFbwfPoco>
    {
        #region Private Consts

        /// <summary>
        ///     The suffixe.
        /// </summary>
        private const string suffixe = "writefilter_fbwf";

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="WriteFilterFbwfMap"/> class.
        ///     Construct for WriteFilterFbwfMap
        /// </summary>
        public WriteFilterFbwfMap()
        {
            // SubclassMap with its own table gives a joined-subclass layout: this table holds only
            // the FBWF fields and shares its key with the base write filter row.
            this.Table("wp_writefilter_fbwf");

            // The cache file list is kept in one column through CustomSerializable rather than as
            // a child table. The exclusion lists below are stored the same way.
            SchemaUtils.CustomSerializable(this.Map(x => x.CacheFileList));
            this.Map(x => x.CacheSize);
            this.Map(x => x.CacheSizeTotal);
            SchemaUtils.CustomSerializable(this.Map(x => x.ExclusionList));
            // Exclusions for the current session and for the next session are kept as separate
            // columns, so both sets are stored at once.
            SchemaUtils.CustomSerializable(this.Map(x => x.CurrentSessionFileExclusions));
            SchemaUtils.CustomSerializable(this.Map(x => x.NextSessionFileExclusions));
            // The low-memory thresholds and the remaining cache and reboot settings are plain
            // value columns.
            this.Map(x => x.LowMemoryCritical);
            this.Map(x => x.LowMemoryWarning);
            this.Map(x => x.SetCacheSize);
            this.Map(x => x.TimeBeforeReboot);
            this.Map(x => x.VolumeName);
        }

        #endregion
    }
}
