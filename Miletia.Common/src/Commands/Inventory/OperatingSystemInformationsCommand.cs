namespace Miletia.Common.Commands.Inventory {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Models.Inventory;

	/// <summary>
	/// Inventory command whose result is an OperatingSystemInformationsModel.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class OperatingSystemInformationsCommand : Command<OperatingSystemInformationsModel> {
		public const string GUID = "3F051B88-1126-47DE-9557-9CB179CC8D9F";

		public override Guid AdapterGuid {
			get { return new Guid("F815858B-680D-4307-A13F-0A0EEA338BB9"); }
		}

		public override Guid ControllerGuid {
			get { return new Guid("AC0FBABD-1D0E-454F-834D-35169A87B0AA"); }
		}

		public override Guid CommandGuid {
			// Read from the Guid attribute, so changing the GUID constant changes the routing
			// identifier of this command.
			get { return typeof(OperatingSystemInformationsCommand).GUID; }
		}
	} // End Class
} // End Namespace
