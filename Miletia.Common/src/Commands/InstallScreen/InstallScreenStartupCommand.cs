namespace Miletia.Common.Commands.InstallScreen {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Models.InstallScreen;

	/// <summary>
	/// Starts the install screen; carries an InstallScreenStartupModel.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class InstallScreenStartupCommand : Command<InstallScreenStartupModel> {
		public const string GUID = "B4E03C4B-7A3B-4CA6-9C02-53808DD4EB36";

		public override Guid CommandGuid {
			// Read from the Guid attribute, so changing the GUID constant changes the routing
			// identifier.
			get { return typeof(InstallScreenStartupCommand).GUID; }
		}

		public override Guid ControllerGuid {
			get { return new Guid("EE1A9951-73EC-4286-B788-D07C337CDB9C"); }
		}

		public override Guid AdapterGuid {
			get { return new Guid("22155A45-37DE-4B64-BBC3-FE4D4D61956D"); }
		}
	}
}
