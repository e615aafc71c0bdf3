/*
 * A projection that also carries a SQL function: its name, return type, SQL code, a projections
 * string and a SqlFunctionType.
 */
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.WebService;

namespace Miletia.Manager.Common.Models.WebService
{
    [DataContract(Namespace = "http://www.vendor.example/ws")]
    public class SqlFunction : Projection
    {
        [DataMember]
        public string FunctionName { get; set; }

        [DataMember]
        public string ReturnType { get; set; }

        [DataMember]
        public string SqlCode { get; set; }

        [DataMember]
        public string Projections { get; set; }

        [DataMember]
        public SqlFunctionType Type { get; set; }

        /// <summary>
        /// Overrides Projection.Clone, so a call through a Projection reference copies the
        /// function as well.
        /// </summary>
        public override Projection Clone()
        {
            // Projection.Clone always builds a plain Projection, so the as-cast yields null. The
            // fallback then makes the SqlFunction and copies Field, and the five function fields
            // are set below.
            SqlFunction cloned = base.Clone() as SqlFunction ?? new SqlFunction { Field = Field };

            if (cloned != null)
            {
                cloned.FunctionName = FunctionName;
                cloned.Projections = Projections;
                cloned.ReturnType = ReturnType;
                cloned.SqlCode = SqlCode;
                cloned.Type = Type;
            }

            return cloned;
        }
    }
}
