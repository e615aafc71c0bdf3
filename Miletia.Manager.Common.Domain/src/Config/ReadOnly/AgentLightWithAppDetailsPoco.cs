/*
 * Pairs an InventoryId with that inventory's read-only application records. The constructor starts
 * Apps as an empty list, so Apps is null only if a caller assigns null.
 */
using System.Collections.Generic;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Inventory.ReadOnly;

namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
	[NotReportingExportable]
	public class AgentLightWithAppDetailsPoco : Entity
	{
		public AgentLightWithAppDetailsPoco()
		{
			Apps = new List<ApplicationDataReadOnlyPoco>();
		}
		public virtual int InventoryId { get; set; }

		public virtual IList<ApplicationDataReadOnlyPoco> Apps { get; set; }
	}
}
