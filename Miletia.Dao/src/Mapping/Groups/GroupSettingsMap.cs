/*
 * Maps GroupSettingsPoco into wp_group_settings; each row points to its group through Group_Id,
 * and that group loads eagerly with the settings.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Groups;
using NHibernate.Type;

namespace Miletia.Dao.Mapping.Groups
{
	public class GroupSettingsMap : ClassMap<GroupSettingsPoco>
	{
		private const string SUFFIXE = "group_settings";

		public GroupSettingsMap()
		{
			Table("wp_group_settings");
			Id(x => x.Id);
			References(x => x.Group).Column("Group_Id").Not.LazyLoad();
		}
	}
}
