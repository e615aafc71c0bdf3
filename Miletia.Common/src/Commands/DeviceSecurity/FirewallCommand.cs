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
		public const string GUID = "5DDEFE1F-0134-4817-8EC9-9628A640A768";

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
