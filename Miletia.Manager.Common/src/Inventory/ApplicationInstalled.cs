/*
 * Serializable record of one installed application: publisher, name, version, and an install date
 * that may be null.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
	[Serializable]
	public class ApplicationInstalled
	{
        public string Publisher { get; set; }
        public string Name { get; set; }
        
	    public string Version { get; set; }
	    public DateTime? InstallDate { get; set; }
	}
}
