using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.WebService
{
    /// <summary>
    /// Shares its contract namespace with GroupByPoco; changing either breaks existing serialized
    /// payloads.
    /// </summary>
    [DataContract(Name = "orderBy", Namespace = "common1.domain.manager.miletia")]
    public class OrderByPoco : Entity
    {
        #region Properties

        /// <summary>
        /// The field used for sorting
        /// </summary>
        public virtual string Field { get; set; }

        /// <summary>
        /// ASC or DESC
        /// </summary>
        public virtual int OrderDirection { get; set; }

        /// <summary>
        /// Use field name instead of table alias
        /// </summary>
        public virtual bool FunctionAlias { get; set; }

        #endregion

        #region Constructor

        public OrderByPoco()
        {
        }

        #endregion
    }
}
