/*
 * One sort column of a request, with its direction and a FunctionAlias flag.
 */
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.WebService;

namespace Miletia.Manager.Common.Models.WebService
{
    [DataContract(Namespace = "http://www.vendor.example/ws")]
    public class OrderBy
    {
        [DataMember]
        public string Field { get; set; }

        [DataMember]
        public Order OrderDirection { get; set; }

        [DataMember]
        public bool FunctionAlias { get; set; }

        /// <summary>
        /// A shallow copy is enough, because the three fields are a string, an enum and a bool.
        /// RequestModel.Clone calls this once for each entry.
        /// </summary>
        public OrderBy Clone()
        {
            return new OrderBy
            {
                Field = Field,
                OrderDirection = OrderDirection,
                FunctionAlias = FunctionAlias
            };
        }
    }
}
