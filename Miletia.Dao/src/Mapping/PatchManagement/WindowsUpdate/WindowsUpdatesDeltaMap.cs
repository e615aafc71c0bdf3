/*
 * Tags rows with the discriminator value "WindowsUpdatesDelta"; the payload sits in one non-null
 * Data column written through AsJson as a WindowsUpdatesDelta.
 */
using Miletia.Dao.Utils;
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;
using Miletia.Web.Api.Models.PatchManagement.WindowsUpdate;

namespace Miletia.Dao.Mapping.PatchManagement.WindowsUpdate
{
	public class WindowsUpdatesDeltaMap : SubclassMap<WindowsUpdatesDeltaPoco>
	{
		public WindowsUpdatesDeltaMap()
		{
			DiscriminatorValue("WindowsUpdatesDelta");

			Map(x => x.Data).AsJson<WindowsUpdatesDelta>().Not.Nullable();
		}
	}
}
