namespace Miletia.Dao.Mapping.Config
{
    using FluentNHibernate.Mapping;
    using Miletia.Manager.Common.Domain.Config;

    /// <summary>
    ///     The write filter map.
    /// </summary>
    internal sealed class WriteFilterMap : ClassMap<WriteFilterPoco>
    {
        #region Private Consts

        /// <summary>
        ///     The suffixe.
        /// </summary>
        private const string suffixe = "writefilter";

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="WriteFilterMap"/> class.
        ///     Construct for WriteFilterMap
        /// </summary>
        public WriteFilterMap()
        {
            // Base table for write filters, which the FBWF, EWF and UWF subclass tables extend
            // with their own columns.
            this.Table("wp_writefilter");

            this.Id(x => x.Id);

            this.Map(p => p.Installed);
            this.Map(p => p.NextState);
            // Type is stored in the WritefilterType column.
            this.Map(p => p.Type).Column("WritefilterType");
        }

        #endregion
    }
}
