/*
 * Tags rows with the discriminator value "HistoryDelta"; the whole payload sits in one non-null
 * Data column written through the AsJson helper as a HistoryDelta.
 */
using Miletia.Dao.Utils;
using System;
using FluentNHibernate.Mapping;
using Newtonsoft.Json;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;
using Miletia.Web.Api.Models.PatchManagement.WindowsUpdate;

namespace Miletia.Dao.Mapping.PatchManagement.WindowsUpdate
{
	public class HistoryDeltaMap : SubclassMap<HistoryDeltaPoco>
	{
		public HistoryDeltaMap()
		{
			DiscriminatorValue("HistoryDelta");

			Map(x => x.Data).AsJson<HistoryDelta>().Not.Nullable();
		}
	}
}
