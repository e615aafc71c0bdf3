using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Mapping.WebManager
{
    /// <summary>
    /// Groupe de permissions technique correspondant a un ou plusieurs utilisateurs
    /// </summary>
    internal sealed class UserProfileMap : ClassMap<UserProfilePoco>
    {
        /// <summary>
        /// Suffixe de la table
        /// </summary>
        internal const string suffixe = "user_profile";

        public UserProfileMap()
        {
            Table("wp_user_profile");

            Id(x => x.Id);

            // Names are unique and at most 512 characters.
            Map(x => x.Name).Unique().Length(512);

            // Owns the profile-role join table; RoleMap maps the same table as inverse, so changes
            // must be made from the profile side.
            HasManyToMany(x => x.Roles)
                .Table("wp_secu_profileinroles")
                .ParentKeyColumn("user_profile_id")
                .ChildKeyColumn("secu_role_id")
                .Cascade.SaveUpdate();
        }
    }
}
