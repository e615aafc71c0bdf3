
/*
 * A leaf query criterion that compares one Field with a string Value through an integer Operator;
 * Inverse comes from AbstractCriteriaPoco.
 */
namespace Miletia.Manager.Common.Domain.WebService
{
    public class CriterionPoco : AbstractCriteriaPoco
    {
        #region Properties

        public virtual string Field { get; set; }

        public virtual string Value { get; set; }

        public virtual int Operator { get; set; }

        #endregion

        #region Constructor

        public CriterionPoco()
        {
        }

        #endregion
    }
}
