/*
 * Maps one selected field of a request to wp_ws_projection. Each row belongs to a request through
 * ws_request_Id, which RequestMap sets.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.WebService;

namespace Miletia.Dao.Mapping.WebService
{
    internal sealed class ProjectionMap : ClassMap<ProjectionPoco>
    {
        private const string suffixe = "ws_projection";

        public ProjectionMap()
        {
            Table("wp_ws_projection");

            Id(x => x.Id);

            Map(x => x.Field);
        }
    }
}
