using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.WebService
{
    /// <summary>
    /// This contract namespace differs from ProjectionPoco's, so renaming it changes the wire
    /// format.
    /// </summary>
    [DataContract(Name = "groupBy", Namespace = "common1.domain.manager.miletia")]
    public class GroupByPoco : Entity
    {
        #region Properties

        /// <summary>
        /// The field used for grouping
        /// </summary>
        public virtual string Field { get; set; }

        /// <summary>
        /// Use field name instead of table alias
        /// </summary>
        public virtual bool FunctionAlias { get; set; }

        #endregion

        #region Constructor

        public GroupByPoco()
        {
        }

        #endregion
    }
}
