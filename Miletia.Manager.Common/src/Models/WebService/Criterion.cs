/*
 * A leaf condition that compares Field with Value through Operator; Inverse comes from
 * AbstractCriteria.
 */
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.WebService;

namespace Miletia.Manager.Common.Models.WebService
{
    [DataContract(Namespace = "http://www.vendor.example/ws")]
    public class Criterion : AbstractCriteria
    {
        [DataMember]
        public string Field { get; set; }

        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public CriterionOperator Operator { get; set; }

        public override AbstractCriteria Clone()
        {
            // Clone<Criterion> has already set Inverse, so only the three own fields are copied
            // here. The strings are shared, since a string cannot change in place.
            var cloned = Clone<Criterion>();

            if (cloned != null)
            {
                cloned.Field = Field;
                cloned.Operator = Operator;
                cloned.Value = Value;
            }

            return cloned;
        }
    }
}
