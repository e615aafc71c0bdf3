using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;

namespace Miletia.Dao.Mapping.PatchManagement.WindowsUpdate
{
	/// <summary>
	/// Last Windows Update search state of an agent, one row per agent.
	/// </summary>
	internal sealed class WindowsUpdateDetailsMap : ClassMap<WindowsUpdateDetailsPoco>
	{
		public WindowsUpdateDetailsMap()
		{
			Table("wp_pm_wu_details");
			Id(x => x.Id);
			References(x => x.Agent).Column("Agent_id").Not.Nullable().Unique();
			Map(x => x.LastSearchDate);
			Map(x => x.LastSearchSucceeded);
			Map(x => x.LastSearchErrorMessageNumber);
			Map(x => x.LastSearchErrorMessageParams);
			Map(x => x.LastAutomaticUpdatesSearchDate).AsUtcDateTime();
			Map(x => x.AutomaticUpdatesLastErrorCode);
			Map(x => x.AutomaticUpdatesLastErrorMessage);
			Map(x => x.AutomaticUpdatesServiceEnabled);
		}
	}
}
