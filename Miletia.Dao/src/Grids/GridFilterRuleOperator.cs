/*
 * Fourteen filter rule operators. Through StringEnumConverter, Json.NET writes each one as its
 * EnumMember code and reads those codes back. For example, Equal becomes "eq", IsIn becomes "in"
 * and DoesNotContain becomes "nc".
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.Dao.Grids
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum GridFilterRuleOperator
    {
        [EnumMember(Value = "eq")]
        Equal,
        [EnumMember(Value = "ne")]
        NotEqual,
        [EnumMember(Value = "lt")]
        Less,
        [EnumMember(Value = "le")]
        LessOrEqual,
        [EnumMember(Value = "gt")]
        Greater,
        [EnumMember(Value = "ge")]
        GreaterOrEqual,
        [EnumMember(Value = "bw")]
        BeginsWith,
        [EnumMember(Value = "bn")]
        DoesNotBeginWith,
        [EnumMember(Value = "in")]
        IsIn,
        [EnumMember(Value = "ni")]
        IsNotIn,
        [EnumMember(Value = "ew")]
        EndsWith,
        [EnumMember(Value = "en")]
        DoesNotEndWith,
        [EnumMember(Value = "cn")]
        Contains,
        [EnumMember(Value = "nc")]
        DoesNotContain,
    }
}
