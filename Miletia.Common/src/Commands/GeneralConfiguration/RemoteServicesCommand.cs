namespace Miletia.Common.Commands.GeneralConfiguration {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Models.GeneralConfiguration;

	/// <summary>
	/// Reads the remote-access tools of the device.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class RemoteServicesCommand : Command<RemoteServicesModel> {

		public const string GUID = "752A64EA-D927-47FB-BB9A-9934DC3CEF60";

		public override Guid AdapterGuid {
			get { return new Guid("BA2BA5F8-238D-44F3-93A1-6AA6A1298924"); }
		}

		public override Guid ControllerGuid {
			get { return new Guid("A50CBD4A-C3A4-4A05-88C5-109B89A6873E"); }
		}

		public override Guid CommandGuid {
			get { return typeof(RemoteServicesCommand).GUID; }
		}
	}
}
