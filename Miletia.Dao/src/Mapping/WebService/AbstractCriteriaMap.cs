/*
 * Maps the criteria base type to the wp_ws_criteria table, storing Id and Inverse, with the
 * CriteriaType column naming each row's subclass.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.WebService;

namespace Miletia.Dao.Mapping.WebService
{
    internal sealed class AbstractCriteriaMap : ClassMap<AbstractCriteriaPoco>
    {
		private const string suffixe = "ws_criteria";

		public AbstractCriteriaMap()
        {
            Table("wp_ws_criteria");

            DiscriminateSubClassesOnColumn("CriteriaType");

            Id(x => x.Id);
            Map(x => x.Inverse);
        }
    }
}
