namespace Miletia.Dao.Mapping.Config
{
    using FluentNHibernate.Mapping;
    using Miletia.Manager.Common.Domain.Config;

    /// <summary>
    ///     The citrix front store map.
    /// </summary>
    internal sealed class CitrixFrontStoreMap : ClassMap<CitrixFrontStorePoco>
    {
        #region Private Constants

        /// <summary>
        ///     The suffixe.
        /// </summary>
        private const string suffixe = "citrix_frontstore";

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CitrixFrontStoreMap"/> class. 
        /// </summary>
        public CitrixFrontStoreMap()
        {
            // This table holds Citrix front store entries and has no reference to any agent.
            this.Table("wp_citrix_frontstore");

            // The key uses the default NHibernate generator for this Id, because no GeneratedBy is
            // given.
            this.Id(p => p.Id);

            // StoreId is stored as an ordinary column and is separate from the table key Id.
            this.Map(p => p.StoreId);
            this.Map(p => p.StoreName);
            this.Map(p => p.StoreUrl);
            this.Map(p => p.StoreDescription);
        }

        #endregion
    }
}
