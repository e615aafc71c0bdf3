/*
 * Roots the patch queue hierarchy in wp_pm_queue, where every subclass shares the table and is
 * told apart by the ItemType column, filled from each subclass map's discriminator value.
 */
using FluentNHibernate.Mapping;
using NHibernate.Type;
using Miletia.Manager.Common.Domain.PatchManagement;

namespace Miletia.Dao.Mapping.PatchManagement
{
	public class PatchManagementQueueItemMap : ClassMap<PatchManagementQueueItemPoco>
	{
		public const string TABLE_NAME = "wp_pm_queue";
		private const string SUFFIXE = "pm_queue";

		public PatchManagementQueueItemMap()
		{
			Table(TABLE_NAME);

			DiscriminateSubClassesOnColumn("ItemType");

			Id(x => x.Id);
			Map(x => x.AgentId).Not.Nullable();
			Map(x => x.CreatedAt).CustomType<UtcDateTimeType>().Not.Nullable();
		}
	}
}
