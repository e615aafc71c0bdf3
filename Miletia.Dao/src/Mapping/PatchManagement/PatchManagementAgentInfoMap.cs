/*
 * Maps one patch-management status row per agent into wp_pm_agent_info. Each row has a unique,
 * non-null AgentId reference, nullable status columns read through custom converters, and two
 * detail objects mapped through the AsJson helper.
 */
using FluentNHibernate.Mapping;
using NHibernate.Type;
using Miletia.Common.Mqtt.PatchManagement;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.PatchManagement;

namespace Miletia.Dao.Mapping.PatchManagement
{
	public class PatchManagementAgentInfoMap : ClassMap<PatchManagementAgentInfoPoco>
	{
		public const string TABLE_NAME = "wp_pm_agent_info";
		private const string SUFFIXE = "pm_agent_info";

		public PatchManagementAgentInfoMap()
		{
			Table(TABLE_NAME);

			Id(x => x.Id);
			// Unique allows one row per agent. Cascade.None means saving or deleting this row
			// never touches the agent, and LazyLoad defers loading the agent until it is accessed.
			References(x => x.Agent)
				.Column("AgentId")
				.Unique()
				.Not.Nullable()
				.Cascade.None()
				.LazyLoad();
			Map(x => x.SearchStatus).CustomType<NullableEnumTypeConverter<SearchStatus>>();
			Map(x => x.IsCheckingUpdates).CustomType<NullableBooleanTypeConverter>();
			Map(x => x.LastUpdatesCheckDate).CustomType<NullableUTCDateTimeTypeConverter>();
			Map(x => x.LastUpdatesCheckStatus).CustomType<NullableEnumTypeConverter<UpdatesCheckStatus>>();
			Map(x => x.LastUpdatesCheckError).AsJson<UpdateCheckError>();
			Map(x => x.AvailableUpdates).AsJson<AvailableUpdatesDetails>();
			Map(x => x.WindowsUpdateServiceDisabled).CustomType<NullableBooleanTypeConverter>();
		}
	}
}
