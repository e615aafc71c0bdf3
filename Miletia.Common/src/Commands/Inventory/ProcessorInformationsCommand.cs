namespace Miletia.Common.Commands.Inventory {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Models.Inventory;

	/// <summary>
	/// Inventory command whose result is a ProcessorModel.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class ProcessorInformationsCommand : Command<ProcessorModel> {
		public const string GUID = "4B306AA8-A3C7-4101-88C7-2E1C09217982";

		public override Guid AdapterGuid {
			get { return new Guid("F815858B-680D-4307-A13F-0A0EEA338BB9"); }
		}

		public override Guid ControllerGuid {
			get { return new Guid("AC0FBABD-1D0E-454F-834D-35169A87B0AA"); }
		}

		public override Guid CommandGuid {
			// Read from the Guid attribute, so changing the GUID constant changes the routing
			// identifier.
			get { return typeof(ProcessorInformationsCommand).GUID; }
		}
	} // End Class
} // End Namespace
