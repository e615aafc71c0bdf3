/*
 * Maps a web-service request to wp_ws_request with owned projection, order and group collections
 * plus a referenced criteria. All of them are saved, deleted and loaded with the request.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.WebService;

namespace Miletia.Dao.Mapping.WebService
{
    internal sealed class RequestMap : ClassMap<RequestPoco>
    {
        private const string suffixe = "ws_request";

        public RequestMap()
        {
            Table("wp_ws_request");

            Id(x => x.Id);

            Map(x => x.Locked);

            // The generated schema puts a unique constraint named Name on this 255-character
            // column.
            Map(x => x.Name)
                .UniqueKey("Name")
                .Length(255);

            Map(x => x.Description);

            Map(x => x.Entity);

            Map(x => x.Viewable);

            // The key column is suffixe + "_Id", which gives ws_request_Id. Orders and groups
            // reuse the same column name, and only the projection key may be null.
            HasMany(x => x.Projections).KeyColumn(string.Concat(suffixe, "_Id"))
				.KeyNullable()
                .Cascade.AllDeleteOrphan()
                .Not.LazyLoad();

            References(x => x.Criteria).Column("Criteria_Id")
                .Not.LazyLoad()
                .Cascade.All();

            // Because the key is non-nullable, NHibernate writes ws_request_Id in the child's
            // insert itself.
            HasMany(x => x.Orders)
                .KeyColumn(string.Concat(suffixe, "_Id"))
                .Not.KeyNullable()
                .Cascade.AllDeleteOrphan()
                .Not.LazyLoad();

            HasMany(x => x.Groups)
                .KeyColumn(string.Concat(suffixe, "_Id"))
                .Not.KeyNullable()
                .Cascade.AllDeleteOrphan()
                .Not.LazyLoad();
        }
    }
}
