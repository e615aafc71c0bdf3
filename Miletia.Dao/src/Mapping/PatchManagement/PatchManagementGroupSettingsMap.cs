/*
 * Stores a group's patch check frequency, time and timeout as a subclass map with its own table,
 * wp_pm_group_settings; all three values are declared not null.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.PatchManagement;

namespace Miletia.Dao.Mapping.PatchManagement
{
	public class PatchManagementGroupSettingsMap : SubclassMap<PatchManagementGroupSettingsPoco>
	{
		private const string SUFFIXE = "pm_group_settings";

		public PatchManagementGroupSettingsMap()
		{
			Table("wp_pm_group_settings");

			Map(x => x.CheckUpdatesFrequency).Not.Nullable();
			Map(x => x.CheckUpdatesTime).Not.Nullable();
			Map(x => x.CheckUpdatesTimeout).Not.Nullable();
		}
	}
}
