/*
 * Video-card record adding chipset, a 64-bit memory quantity and resolution to Hardware.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
	[Serializable]
	public class CardVideo : Hardware
	{
		public string Chipset { get; set; }
		public Int64 MemoryQuantity { set; get; }

		public string Resolution { get; set; }
	}
}
