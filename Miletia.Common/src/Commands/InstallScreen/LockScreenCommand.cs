namespace Miletia.Common.Commands.InstallScreen {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Adapter;
	using Miletia.Common.Models.InstallScreen;

	/// <summary>
	/// Derives from CommandCommon rather than Command, unlike the other commands here.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class LockScreenCommand : CommandCommon<LockScreenModel> {

		public const string GUID = "3845BEEA-4FC7-47A3-B3B6-4B27CCA7CD27";

		public override Guid CommandGuid {
			get { return typeof(LockScreenCommand).GUID; }
		}

		public override Guid ControllerGuid {
			get { return new Guid("41126C2E-922A-4ED6-AC7D-B6BB08ED77DB"); }
		}

		public override Guid AdapterGuid {
			// The adapter identifier comes from the IAdapterCommon interface's Guid, so it follows
			// that type rather than a literal.
			get { return typeof(IAdapterCommon).GUID; }
		}
    }
}
