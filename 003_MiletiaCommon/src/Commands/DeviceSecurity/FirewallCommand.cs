namespace Miletia.Common.Commands.DeviceSecurity {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Models.DeviceSecurity;

	/// <summary>
	/// Reads or changes the firewall rules of the device; same adapter as the other device
	/// security commands.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class FirewallCommand : Command<FirewallModel> {
		public const string GUID = "6E2F1B7D-3C84-4A95-B0D6-81F4C2E9A357";

		public override Guid AdapterGuid {
			get { return new Guid("69D9F157-F651-4569-AAAB-8DA097114098"); }
		}

		public override Guid ControllerGuid {
			get { return new Guid("AF172352-A0D1-4740-BA17-B4062A4B9B8F"); }
		}

		public override Guid CommandGuid {
			get { return typeof(FirewallCommand).GUID; }
		}
	} // End Class
} // End Namespace
