/*
 * A saved query over one RequestEntity: projected fields, a criteria tree, ordering and grouping,
 * plus a name, a description and flags. Clone rebuilds the criteria tree and every list entry, so
 * the copy shares none of them with the source.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Miletia.Manager.Common.Models.WebService
{
    [DataContract(Namespace = "http://www.vendor.example/ws")]
    public class RequestModel : IModelRequest
    {
        /// <summary>
        /// Has no DataMember attribute, so the data contract serializer neither writes nor reads
        /// it.
        /// </summary>
        public int Id { get; set; }

        [DataMember]
        public bool Locked { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public bool Viewable { get; set; }

        [DataMember]
        public List<Projection> Projections { get; set; }

        [DataMember]
        public AbstractCriteria Criteria { get; set; }

        [DataMember]
        public List<OrderBy> Orders { get; set; }

        [DataMember]
        public List<GroupBy> Groups { get; set; }

        [DataMember]
        public RequestEntity Entity { get; set; }

        [DataMember]
        public string EntityExtension { get; set; }

        [DataMember]
        public bool UpdateIfExist { get; set; }

        /// <summary>
        /// The copy always starts unlocked, with Id left at 0, whatever the source holds.
        /// </summary>
        public RequestModel Clone()
        {
            var clone = new RequestModel
            {
                Name = Name,
                Description = Description,
                UpdateIfExist = UpdateIfExist,
                Viewable = Viewable,
                Locked = false,
                Entity = Entity
            };

            // A null criteria, group, order or projection list stays null in the copy. An empty
            // list becomes a new empty list.
            if (Criteria != null)
                clone.Criteria = Criteria.Clone();

            if (Groups != null)
            {
                clone.Groups = new List<GroupBy>();
                foreach (var group in Groups)
                    clone.Groups.Add(group.Clone());
            }
            if (Orders != null)
            {
                clone.Orders = new List<OrderBy>();
                foreach (var order in Orders)
                    clone.Orders.Add(order.Clone());
            }
            if (Projections != null)
            {
                clone.Projections = new List<Projection>();
                // Projection.Clone is virtual, so a SqlFunction entry is copied as a SqlFunction
                // together with its function fields.
                foreach (var projection in Projections)
                    clone.Projections.Add(projection.Clone());
            }

            return clone;
        }
    }
}
