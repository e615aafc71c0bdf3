/*
 * Maps users into wp_secu_users: login, password, names, email, origin, dates, flags, layout and
 * filter settings, and two-factor data. References link a profile, an API key, UI settings and a
 * default device list view, and join tables hold roles, favourite templates and granted groups.
 */
using System;
using FluentNHibernate.Mapping;
using NHibernate.Dialect;
using NHibernate.Type;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebApi;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Dao.Mapping.WebManager
{
	internal class UserMap : ClassMap<UserPoco>
	{
		internal const string suffixe = "secu_user";
		public UserMap()
		{
			Table("wp_secu_users");
			Id(x => x.Id);
			// Login is unique and capped at 512 characters in the generated schema.
			Map(x => x.Login).Unique().Length(512);
			Map(x => x.Password);
			Map(x => x.Firstname);
			Map(x => x.Lastname);
            // Computed on read from Firstname and Lastname, never written; "jean" and "dupont"
            // read as "Jean DUPONT". The + concatenation and LEN are SQL Server syntax; MySQL
            // joins with CONCAT.
            Map(x => x.Fullname).Formula(DaoHelper.NhibernateDialect == "NHibernate.Dialect.MySQL5Dialect"
                ? "CONCAT(UPPER(LEFT(Firstname,1)), LOWER(SUBSTRING(Firstname,2)), ' ', UPPER(Lastname))"
                : "UPPER(LEFT(Firstname,1))+LOWER(SUBSTRING(Firstname,2,LEN(Firstname))) + ' ' + UPPER(Lastname)");
            Map(x => x.Email);
            Map(x => x.Origin);
            SchemaUtils.CustomDateTime(Map(x => x.CreateDate));
            SchemaUtils.AsUtcDateTime(Map(x => x.LastLogin));
            Map(x => x.IsActivate);
            Map(x => x.CustomLayout);
            Map(x => x.CustomFilter);
            Map(x => x.HasUnassigned);
            Map(x => x.SecretKey);
            Map(x => x.TwoFAEnabled);
            Map(x => x.ShowHiddenTasks).Default("0");
            // LastCertificateAlertRemind is stored as the AlertSchedule enum, with a column
            // default of 0 like ShowHiddenTasks.
            SchemaUtils.AsEnum<AlertSchedule>(Map(x => x.LastCertificateAlertRemind)).Default("0");
			// The default device list view is saved with its user, fetched lazily and may be null.
			References(x => x.DefaultDevicesListView).Cascade.SaveUpdate().LazyLoad().Nullable();
            // The profile loads eagerly with every user and has no cascade, so saving a user never
            // saves its profile.
            References(x => x.Profile).Column("Profile_Id").Not.LazyLoad();
			// Saving or deleting a user does the same to its API key and, below, its UI settings;
			// both load lazily.
			References(x => x.ApiKey).Column("ApiKey_Id").Cascade.All().LazyLoad();
			References(x => x.UISettings).Cascade.All().LazyLoad();
            // Roles, favourite templates and granted groups each use a join table; saves cascade
            // to the linked rows, deletes do not.
            HasManyToMany(x => x.Roles).Table("wp_secu_usersinroles").ParentKeyColumn("secu_user_id").ChildKeyColumn("secu_role_id").Cascade.SaveUpdate();
            
            HasManyToMany(x => x.FavoritesTemplates).Table("wp_favorite_templates").ParentKeyColumn("secu_user_id").ChildKeyColumn("task_template_id").Cascade.SaveUpdate();
            HasManyToMany(x => x.GroupsGranted).Table("wp_user_groups_granted").ParentKeyColumn("secu_user_id").ChildKeyColumn("group_manual_id").Cascade.SaveUpdate();
		}
	}
}
