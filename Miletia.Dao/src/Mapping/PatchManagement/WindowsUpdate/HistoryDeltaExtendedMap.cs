/*
 * Tags rows with the discriminator value "HistoryDeltaExtended"; the whole payload lives in one
 * non-null Data column written through the AsJson helper as a HistoryDeltaExtended.
 */
using Miletia.Dao.Utils;
using System;
using FluentNHibernate.Mapping;
using Newtonsoft.Json;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;
using Miletia.Web.Api.Models.PatchManagement.WindowsUpdate;

namespace Miletia.Dao.Mapping.PatchManagement.WindowsUpdate
{
	public class HistoryDeltaExtendedMap : SubclassMap<HistoryDeltaExtendedPoco>
	{
		public HistoryDeltaExtendedMap()
		{
			DiscriminatorValue("HistoryDeltaExtended");

			Map(x => x.Data).AsJson<HistoryDeltaExtended>().Not.Nullable();
		}
	}
}
