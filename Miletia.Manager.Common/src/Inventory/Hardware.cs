/*
 * Abstract serializable base giving each hardware record a manufacturer, model and serial string.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
	[Serializable]
	public abstract class Hardware
	{
		public string Manufacturer { set; get; }
		public string Model { set; get; }
		public string Serial { set; get; }
	}
}
