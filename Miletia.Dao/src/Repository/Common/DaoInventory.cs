/*
 * Builds the service list used for autocomplete from inventoried services. GetAllServices projects
 * the technical and display names of every ServicePoco row, sorts by display name and maps each
 * row onto an AutoCompleteServiceItem through the alias-to-bean transformer.
 */
namespace Miletia.Dao.Repository.Common
{
    using Miletia.Manager.Common.Domain.Inventory;
    using Miletia.Dao.Utils;

    using System.Collections.Generic;
    using NHibernate.Criterion;
    using Miletia.Manager.Common.Domain.Inventory.System;
    using Miletia.Manager.Common.Models.Autocomplete;

    public class DaoInventory : DaoBase<InventoryPoco, int>
    {
        public DaoInventory(DaoTransaction transaction) : base(transaction)
        {
        }

        public IList<AutoCompleteServiceItem> GetAllServices()
        {
            // searchItem stays null; it serves only as an alias target so WithAlias can name the
            // AutoCompleteServiceItem properties that the transformer fills.
            AutoCompleteServiceItem searchItem = null;
            ServicePoco service = null;
            // Grouping on both names removes duplicate services reported by many devices. A
            // technical name with several display names yields one item per pair.
            return QueryUtils.CreateCriteria<ServicePoco>(session, () => service)
                .SetProjection(Projections.ProjectionList()
                    .Add(Projections.Group(() => service.TechnicalName).WithAlias(() => searchItem.ServiceName))
                    .Add(Projections.Group(() => service.Name).WithAlias(() => searchItem.DisplayName))
                )
                .AddOrder(Order.Asc(Projections.Property(() => service.Name)))
                .SetResultTransformer(NHibernate.Transform.Transformers.AliasToBean<AutoCompleteServiceItem>())
                .List<AutoCompleteServiceItem>();
        }
    }
}
