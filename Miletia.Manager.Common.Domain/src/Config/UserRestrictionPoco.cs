/*
 * Persisted pair of a user name string and a flag telling whether that user is restricted, plus
 * the inherited Id.
 */
namespace Miletia.Manager.Common.Domain.Config
{
    using System;
    using Miletia.Manager.Common.Domain.Common;

    [Serializable]
    public class UserRestrictionPoco : Entity
    {
        /// <summary>
        /// User
        /// </summary>
        public virtual string User { get; set; }

        /// <summary>
        /// IsRestricted
        /// </summary>
        public virtual bool IsRestricted { get; set; }
    }
}
