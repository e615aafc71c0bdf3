/*
 * A named category; NbTemplates is a stored count, not computed by this class.
 */
using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Tasks
{
    [Serializable]
    public class CategoryPoco : Entity
    {
        #region #region Properties

        public virtual string Name { get; set; }
        public virtual int NbTemplates { get; set; }

        #endregion
    }
}
