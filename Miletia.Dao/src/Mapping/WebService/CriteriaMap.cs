/*
 * Maps the Criteria subclass: rows whose CriteriaType is "Criteria" store a LogicalOperator
 * joining two criteria, referenced through Left_Criteria_Id and Right_Criteria_Id.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.WebService;

namespace Miletia.Dao.Mapping.WebService
{
    internal sealed class CriteriaMap : SubclassMap<CriteriaPoco>
    {
        public CriteriaMap()
        {
            DiscriminatorValue("Criteria");
            
            // Both operands load eagerly and cascade every operation, so saving or deleting a
            // criterion does the same to its operands.
            References(x => x.Left)
                .Column("Left_Criteria_Id")
                .Not.LazyLoad()
                .Cascade.All();
            
             Map(x => x.LogicalOperator);

            References(x => x.Right)
                .Column("Right_Criteria_Id")
                .Not.LazyLoad()
                .Cascade.All();  
        }
    }
}
