/*
 * Maps ApplicationProfilPoco to table wp_application_profil for NHibernate, one column per
 * property named after it. Each profile references one Resource through Resource_Id and owns a
 * collection of Stores keyed by application_profil_Id. Both are loaded eagerly with the profile.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;

namespace Miletia.Dao.Mapping.Config
{
    internal sealed class ApplicationProfilMap : ClassMap<ApplicationProfilPoco>
    {
        private const string suffixe = "application_profil";

        public ApplicationProfilMap()
        {
            // Id
            Table("wp_application_profil");
            Id(x => x.Id);

            Map(x => x.ConnectionName);
            // ConnectionType and Action pass their mappings through SchemaUtils.CustomInt, unlike
            // the other plain Map calls.
            SchemaUtils.CustomInt(Map(x => x.ConnectionType));
            SchemaUtils.CustomInt(Map(x => x.Action));
            Map(x => x.AdvancedConfiguration);
            Map(x => x.FullScreen);
            Map(x => x.HostName);
            Map(x => x.Port);
            Map(x => x.Login);
            Map(x => x.Password);
            Map(x => x.Domain);
            Map(x => x.PathExe);

            Map(x => x.AutoStart);
            Map(x => x.ShortcutDesktop);
            Map(x => x.ShortcutStartMenu);
            Map(x => x.AutoReconnect);
            Map(x => x.ReplaceShell);
            Map(x => x.OldShell);
            Map(x => x.Failover);
            Map(x => x.WorkingDirectory);
            Map(x => x.Arguments);
            Map(x => x.Name);

            // Cascade.All saves, updates and deletes the referenced Resource together with the
            // profile.
            References(x => x.Resource)
                .Column("Resource_Id")
                .Cascade.All()
                .Not
                .LazyLoad();
            Map(x => x.LoginType);
            Map(x => x.SelfServiceType);
            Map(x => x.AuthorizeHttp);
            Map(x => x.EnablePreLaunch);

            // AllDeleteOrphan deletes a store row once it is removed from Stores, rather than only
            // clearing its key.
            HasMany(x => x.Stores)
                .KeyColumn("application_profil_Id")
                .Cascade.AllDeleteOrphan()
                .Not
                .LazyLoad();
        }
    }
}
