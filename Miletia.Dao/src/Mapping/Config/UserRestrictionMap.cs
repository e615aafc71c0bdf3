/*
 * Maps per-account restriction flags to wp_user_restriction.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Mapping.Config
{
    /// <summary>
    /// Map for UserRestriction
    /// </summary>
    internal sealed class UserRestrictionMap : ClassMap<UserRestrictionPoco>
    {
        #region Fields
        /// <summary>
        /// suffixe name
        /// </summary>
        private const string suffixe = "user_restriction";
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor for UserRestrictionMap
        /// </summary>
        public UserRestrictionMap()
        {
            this.Table("wp_user_restriction");

            this.Id(x => x.Id);
            // User is stored as a plain value in the AccountName column, not as a reference to a
            // user entity. No uniqueness is declared, so one account may have several rows.
            this.Map(x => x.User).Column("AccountName");
            this.Map(x => x.IsRestricted);
        }
        #endregion
    }
}
