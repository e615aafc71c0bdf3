namespace Miletia.Common.Commands.GeneralConfiguration {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Models.GeneralConfiguration;

	/// <summary>
	/// Starts or stops the VNC connector of the agent.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class VncProxyCommand : Command<VncProxyModel> {

		public const string GUID = "91412978-7EA4-48F0-BBCE-39122E8DBE1B";

		public override Guid AdapterGuid {
			get { return new Guid("BA2BA5F8-238D-44F3-93A1-6AA6A1298924"); }
		}

		public override Guid ControllerGuid {
			get { return new Guid("A50CBD4A-C3A4-4A05-88C5-109B89A6873E"); }
		}

		public override Guid CommandGuid {
			get { return typeof(VncProxyCommand).GUID; }
		}
	}
}
