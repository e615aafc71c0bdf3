namespace Miletia.Dao.Mapping.Config
{
    using FluentNHibernate.Mapping;
    using Miletia.Dao.Utils;
    using Miletia.Manager.Common.Domain.Config;

    /// <summary>
    ///     The write filter ewf map.
    /// </summary>
    internal sealed class WriteFilterEwfMap : SubclassMap<WriteFilterEwfPoco>
    {
        #region Private Consts

        /// <summary>
        ///     The suffixe.
        /// </summary>
        private const string suffixe = "writefilter_ewf";

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="WriteFilterEwfMap"/> class.
        ///     Construct for WriteFilterEwfMap
        /// </summary>
        public WriteFilterEwfMap()
        {
            // This is the EWF subclass table, which adds only the filter type to the base write
            // filter row.
            this.Table("wp_writefilter_ewf");

            // EwfType is stored through CustomInt as an integer column.
            SchemaUtils.CustomInt(this.Map(x => x.EwfType));
        }

        #endregion
    }
}
