/*
 * Printer record adding driver and port strings to the Hardware fields.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
	[Serializable]
	public class DevicePrinter : Hardware
	{
		public string Driver { get; set; }
		public string Port { get; set; }
	}
}
