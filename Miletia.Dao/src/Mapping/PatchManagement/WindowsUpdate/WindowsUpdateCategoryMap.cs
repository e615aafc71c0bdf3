using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;

namespace Miletia.Dao.Mapping.PatchManagement.WindowsUpdate
{
	internal sealed class WindowsUpdateCategoryMap : ClassMap<WindowsUpdateCategoryPoco>
	{
		public WindowsUpdateCategoryMap()
		{
			Table("wp_pm_wu_category");
			Id(x => x.Id);
			Map(x => x.Identifier).Not.Nullable().Unique();
			Map(x => x.Type);
		}
	}
}
