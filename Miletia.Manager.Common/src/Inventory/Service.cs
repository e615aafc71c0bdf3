/*
 * Serializable service record; Started, like StartMode and Path, is held as a string rather than a
 * boolean or enum.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
	[Serializable]
	public class Service
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public string StartMode { get; set; }
		public string Path { get; set; }
		public string Started { get; set; }
		public string TechnicalName { get; set; }
	}
}
