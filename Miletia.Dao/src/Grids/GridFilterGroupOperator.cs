/*
 * Two filter group operators, which Json.NET's StringEnumConverter writes and reads as "AND" and
 * "OR".
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.Dao.Grids
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum GridFilterGroupOperator
    {
        [EnumMember(Value = "AND")]
        And,
        [EnumMember(Value = "OR")]
        Or
    }
}
