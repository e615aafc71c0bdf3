/*
 * A node that joins two sub-criteria, Left and Right, with a LogicalOperator. Its Clone copies the
 * whole subtree.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Miletia.Manager.Common.Domain.WebService;

namespace Miletia.Manager.Common.Models.WebService
{
    [DataContract(Namespace = "http://www.vendor.example/ws")]
    public class Criteria : AbstractCriteria
    {
        [DataMember]
        public AbstractCriteria Left { get; set; }

        [DataMember]
        public CriteriaOperator LogicalOperator { get; set; }

        [DataMember]
        public AbstractCriteria Right { get; set; }

        public override AbstractCriteria Clone()
        {
            var cloned = Clone<Criteria>();

            if (cloned != null)
            {
                // Each child is copied through the virtual Clone, so nested nodes and Criterion
                // leaves keep their runtime type, and the copy shares no node with the source. A
                // null side stays null.
                cloned.Left = Left != null ? Left.Clone() : null;
                cloned.LogicalOperator = LogicalOperator;
                cloned.Right = Right != null ? Right.Clone() : null;
            }

            return cloned;
        }
    }
}
