/*
 * Sound-card record adding description and state strings to the Hardware fields.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
	[Serializable]
	public class CardSound : Hardware
	{
		public string Description { get; set; }
		public string State { get; set; }
	}
}
