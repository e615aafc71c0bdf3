namespace Miletia.Common.Commands.GeneralConfiguration {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Command;
	using Miletia.Common.Models.GeneralConfiguration;

	/// <summary>
	/// Package deployment command; implements the transfer interface and exposes persistence as
	/// settable.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class PackageDeployCommand : Command<PackageDeployModel>, ICommandEditable, ICommandTransfer<PackageDeployModel> {
		public const string GUID = "5BD33B2A-DF02-49E7-A4A6-7D4C0BFA4D47";

		private bool isEditable = true;

		public override Guid AdapterGuid {
			get { return new Guid("BA2BA5F8-238D-44F3-93A1-6AA6A1298924"); }
		}

		public override Guid ControllerGuid {
			get { return new Guid("A50CBD4A-C3A4-4A05-88C5-109B89A6873E"); }
		}

		public override Guid CommandGuid {
			// GetType() returns the runtime type, so a subclass with its own Guid attribute
			// reports that identifier instead.
			get { return this.GetType().GUID; }
		}

		public bool IsEditable {
			get { return isEditable; }
			set { this.isEditable = value; }
		}

		public bool IsViewable {
			get { return true; }
		}

		/// <summary>
		/// Hides the base member with new; it only forwards to base.IsPersistant, so both views
		/// share one value.
		/// </summary>
		public new bool IsPersistant {
			get { return base.IsPersistant; }
			set { base.IsPersistant = value; }
		}
	} // End Class
} // End Namespace
