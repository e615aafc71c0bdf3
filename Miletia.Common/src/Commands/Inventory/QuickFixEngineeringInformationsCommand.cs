namespace Miletia.Common.Commands.Inventory {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Models;
	using Miletia.Common.Models.Inventory;

	/// <summary>
	/// Inventory command whose result is a list of QfeModel entries.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class QuickFixEngineeringInformationsCommand : Command<IModelList<QfeModel>> {
		/// <summary>
		/// Also the value the Guid attribute uses, so CommandGuid returns this string parsed as a
		/// Guid.
		/// </summary>
		public const string GUID = "CDBCB70F-9A1B-493A-8624-EB17E2D1FC9E";

		public override Guid AdapterGuid {
			get { return new Guid("F815858B-680D-4307-A13F-0A0EEA338BB9"); }
		}

		public override Guid ControllerGuid {
			get { return new Guid("AC0FBABD-1D0E-454F-834D-35169A87B0AA"); }
		}

		public override Guid CommandGuid {
			// Reflection reads the Guid attribute; renaming the class keeps the same identifier.
			get { return typeof(QuickFixEngineeringInformationsCommand).GUID; }
		}
	} // End Class
} // End Namespace
