namespace Miletia.Common.Commands.Inventory {

	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Models.Inventory;

	/// <summary>
	/// Envoye les informations du system.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class SystemInformationsCommand : Command<SystemInformationsModel> {

		/// <summary>
		/// La GUID
		/// </summary>
		public const string GUID = "A76CF4AE-BADE-4F21-AB0F-B35B67482772";

		/// <summary>
		/// Same adapter and controller as the other inventory commands except hardware.
		/// </summary>
		public override Guid AdapterGuid {
			get { return new Guid("F815858B-680D-4307-A13F-0A0EEA338BB9"); }
		}

		public override Guid ControllerGuid {
			get { return new Guid("AC0FBABD-1D0E-454F-834D-35169A87B0AA"); }
		}

		public override Guid CommandGuid {
			// Read from the Guid attribute, so changing the GUID constant changes the routing
			// identifier of this command.
			get { return typeof(SystemInformationsCommand).GUID; }
		}
	} // End Class
} // End Namespace
