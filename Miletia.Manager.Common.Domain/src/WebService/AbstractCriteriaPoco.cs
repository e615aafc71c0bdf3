/*
 * Query criteria form a binary tree. CriteriaPoco joins Left and Right subtrees with an integer
 * LogicalOperator, and CriterionPoco leaves hold single field tests. Every node inherits the
 * Inverse flag.
 */
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Common;


namespace Miletia.Manager.Common.Domain.WebService
{
    [DataContract(Name = "criteria")]
    public abstract class AbstractCriteriaPoco : Entity
    {
        #region Properties

        public virtual bool Inverse { get; set; }

        #endregion

        #region Constructor

        protected AbstractCriteriaPoco() { }

        #endregion
    }

    [KnownType(typeof(CriterionPoco))]
    [DataContract(Name = "criteriaSimple")]
    public class CriteriaPoco : AbstractCriteriaPoco
    {
        #region Properties

        /// <summary>
        /// Either side may itself be a CriteriaPoco, so trees nest to any depth.
        /// </summary>
        public virtual AbstractCriteriaPoco Left { get; set; }

        public virtual int LogicalOperator { get; set; }

        public virtual AbstractCriteriaPoco Right { get; set; }

        #endregion

        #region Constructor

        public CriteriaPoco()
        {
        }

        #endregion
    }
}
