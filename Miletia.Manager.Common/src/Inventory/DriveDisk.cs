/*
 * Disk record adding 64-bit size and free amounts plus name, description, type, version and status
 * strings to Hardware.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
	[Serializable]
	public class DriveDisk : Hardware
	{
		public Int64 Size { get; set; }
		public Int64 Free { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string Type { get; set; }
		public string Version { get; set; }
		public string Status { get; set; }
	}
}
