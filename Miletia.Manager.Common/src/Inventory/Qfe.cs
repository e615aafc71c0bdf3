/*
 * Serializable record with HotFixId, InstalledBy, InstalledOn and Description, all strings, the
 * install date included.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
	[Serializable]
	public class Qfe
	{
		public string HotFixId { get; set; }
		public string InstalledBy { get; set; }
		public string InstalledOn { get; set; }
		public string Description { get; set; }
	}
}
