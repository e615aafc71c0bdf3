namespace Miletia.Common.Commands.DeviceSecurity {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Models.DeviceSecurity;

	/// <summary>
	/// Reads the security state of the device (firewall, updates, antivirus, UAC...); same adapter
	/// and controller as the health check.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class DeviceSecurityCommand : Command<DeviceSecurityModel> {
		public const string GUID = "0D6B2F4E-7A31-4C8D-9E52-B4A1C3F07D86";

		public override Guid AdapterGuid {
			get { return new Guid("69D9F157-F651-4569-AAAB-8DA097114098"); }
		}

		public override Guid ControllerGuid {
			get { return new Guid("AF172352-A0D1-4740-BA17-B4062A4B9B8F"); }
		}

		public override Guid CommandGuid {
			get { return typeof(DeviceSecurityCommand).GUID; }
		}
	} // End Class
} // End Namespace
