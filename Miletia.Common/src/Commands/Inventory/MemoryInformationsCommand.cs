namespace Miletia.Common.Commands.Inventory {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Models.Inventory;

	/// <summary>
	/// Inventory command whose result is a MemoryModel.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class MemoryInformationsCommand : Command<MemoryModel> {
		public const string GUID = "8B63A161-0458-44EA-BEDE-9B34E13E6B54";

		public override Guid AdapterGuid {
			get { return new Guid("F815858B-680D-4307-A13F-0A0EEA338BB9"); }
		}

		public override Guid ControllerGuid {
			get { return new Guid("AC0FBABD-1D0E-454F-834D-35169A87B0AA"); }
		}

		public override Guid CommandGuid {
			// Read from the Guid attribute, so changing the GUID constant changes the routing
			// identifier.
			get { return typeof(MemoryInformationsCommand).GUID; }
		}
	} // End Class
} // End Namespace
