using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;

namespace Miletia.Dao.Mapping.PatchManagement.WindowsUpdate
{
	/// <summary>
	/// Texts of an update or category in one culture, keyed by the identifier of what they
	/// describe.
	/// </summary>
	internal sealed class WindowsUpdateLocalizationMap : ClassMap<WindowsUpdateLocalizationPoco>
	{
		public WindowsUpdateLocalizationMap()
		{
			Table("wp_pm_wu_localization");
			Id(x => x.Id);
			Map(x => x.Identifier).Index("pm_wu_localization_identifier_index");
			Map(x => x.Culture).Length(16);
			Map(x => x.Name);
			Map(x => x.Title);
			Map(x => x.Description).AsText();
			Map(x => x.Eula).AsText();
			Map(x => x.MoreInfoUrls).AsJson<string[]>();
		}
	}
}
