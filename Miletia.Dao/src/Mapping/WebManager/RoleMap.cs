using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Mapping.WebManager
{
    /// <summary>
    /// Role de permission technique correspondant a un ou plusieurs utilisateur (Administrateurs,  etc ...)
    /// </summary>
    internal class RoleMap : ClassMap<RolePoco>
    {
        internal const string suffixe = "secu_role";

        public RoleMap()
        {
            Table("wp_secu_roles");
            Id(x => x.Id);
            Map(x => x.Name);
            Map(x => x.RoleEnum);

            // Inverse side of the profile-role link; changes to Profiles alone are not saved.
            HasManyToMany(x => x.Profiles)
                .Table("wp_secu_profileinroles")
                .ParentKeyColumn("secu_role_id")
                .ChildKeyColumn("user_profile_id")
                .Inverse();

            // Inverse side of the user-role link, which the user's Roles own; cascades save and
            // update to users.
            HasManyToMany(x => x.Users)
                .Table("wp_secu_usersinroles")
                .ParentKeyColumn("secu_role_id")
                .ChildKeyColumn("secu_user_id")
                .Cascade.SaveUpdate()
                .Inverse();
        }
    }
}
