/*
 * Maps a subclass in a discriminated hierarchy. Rows whose discriminator holds "Criterion" load as
 * this type, with field, operator and value columns.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.WebService;

namespace Miletia.Dao.Mapping.WebService
{
    internal sealed class CriterionMap : SubclassMap<CriterionPoco>
    {
        public CriterionMap()
        {
            DiscriminatorValue("Criterion");

            Map(x => x.Field);

            Map(x => x.Operator);

            Map(x => x.Value);
        }
    }
}
