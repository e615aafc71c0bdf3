/*
 * A projected field of a query, named by Field. SqlFunctionPoco is declared as a known subtype, so
 * a projection may also carry an SQL function.
 */
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.WebService
{
    [KnownType(typeof(SqlFunctionPoco))]
    [DataContract(Name = "projection", Namespace = "domain.manager.miletia")]
    public class ProjectionPoco : Entity
    {
        #region Properties

        public virtual string Field { get; set; }

        #endregion

        #region Constructor

        public ProjectionPoco()
        {
        }

        #endregion
    }
}
