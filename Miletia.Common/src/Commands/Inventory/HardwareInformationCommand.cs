namespace Miletia.Common.Commands.Inventory {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Models.Inventory;

	/// <summary>
	/// Inventory command whose result is a HardwareInformationModel.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class HardwareInformationCommand : Command<HardwareInformationModel> {
		/// <summary>
		/// La GUID
		/// </summary>
		public const string GUID = "B02ABE1F-9C13-4826-8046-CC73E0E5E4CA";

		public override Guid AdapterGuid {
			get { return new Guid("F815858B-680D-4307-A13F-0A0EEA338BB9"); }
		}

		/// <summary>
		/// Unlike the other inventory commands, this one goes to a different controller while
		/// sharing their adapter.
		/// </summary>
		public override Guid ControllerGuid {
			get { return new Guid("3680AD67-49EB-4F59-B336-3FE43474CD61"); }
		}

		public override Guid CommandGuid {
			get { return typeof(HardwareInformationCommand).GUID; }
		}
	} // End Class
} // End Namespace
