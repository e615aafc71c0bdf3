namespace Miletia.Common.Commands.DeviceSecurity {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Models.DeviceSecurity;

	/// <summary>
	/// Device health check; shares adapter and controller with certificate deployment.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class DeviceHealthCommand : Command<DeviceHealthModel> {
		public const string GUID = "C29FCDEB-6772-40CF-92B3-C65E8DAA18DC";

		public override Guid AdapterGuid {
			get { return new Guid("69D9F157-F651-4569-AAAB-8DA097114098"); }
		}

		public override Guid ControllerGuid {
			get { return new Guid("AF172352-A0D1-4740-BA17-B4062A4B9B8F"); }
		}

		public override Guid CommandGuid {
			// Read from the Guid attribute, so changing the GUID constant changes the routing
			// identifier.
			get { return typeof(DeviceHealthCommand).GUID; }
		}
	} // End Class
} // End Namespace
