namespace Miletia.Common.Commands.Inventory {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Models.Inventory;

	/// <summary>
	/// Inventory command whose result is a NetworkInterfacesModel; routed by the adapter and
	/// controller identifiers below.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class NetworkInformationsCommand : Command<NetworkInterfacesModel> {
		public const string GUID = "5CA3316E-682A-4152-9500-31E9E42F340B";

		public override Guid AdapterGuid {
			get { return new Guid("F815858B-680D-4307-A13F-0A0EEA338BB9"); }
		}

		public override Guid ControllerGuid {
			get { return new Guid("AC0FBABD-1D0E-454F-834D-35169A87B0AA"); }
		}

		/// <summary>
		/// Read from the Guid attribute, so changing the GUID constant changes the routing
		/// identifier.
		/// </summary>
		public override Guid CommandGuid {
			get { return typeof(NetworkInformationsCommand).GUID; }
		}
	} // End Class
} // End Namespace
