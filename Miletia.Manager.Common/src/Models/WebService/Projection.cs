/*
 * One selected field of a request. Clone is virtual, so RequestModel.Clone keeps SqlFunction
 * entries as SqlFunction.
 */
using System.Runtime.Serialization;

namespace Miletia.Manager.Common.Models.WebService
{
    [DataContract(Namespace = "http://www.vendor.example/ws")]
    public class Projection
    {
        [DataMember]
        public string Field { get; set; }

        public virtual Projection Clone()
        {
            return new Projection
            {
                Field = Field
            };
        }
    }
}
