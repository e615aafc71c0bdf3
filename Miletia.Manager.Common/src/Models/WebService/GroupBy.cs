/*
 * One grouping column of a request, with a FunctionAlias flag. Clone returns the field-by-field
 * copy that RequestModel.Clone adds to its new Groups list.
 */
using System.Runtime.Serialization;

namespace Miletia.Manager.Common.Models.WebService
{
    [DataContract(Namespace = "http://www.vendor.example/ws")]
    public class GroupBy
    {
        [DataMember]
        public string Field { get; set; }

        [DataMember]
        public bool FunctionAlias { get; set; }

        public GroupBy Clone()
        {
            return new GroupBy
            {
                Field = Field,
                FunctionAlias = FunctionAlias
            };
        }
    }
}
