/*
 * CD-ROM drive record adding caption, description, revision level, media type and a 64-bit size to
 * Hardware.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
	[Serializable]
	public class DriveCdrom : Hardware
	{
		public string Caption { get; set; }
		public string Description { get; set; }
		public string RevisionLevel { get; set; }
		public string MediaType { get; set; }
		public Int64 Size { get; set; }
	}
}
