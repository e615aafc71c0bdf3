namespace Miletia.Common.Commands.DeviceSecurity {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Command;
	using Miletia.Common.Models.DeviceSecurity;

	/// <summary>
	/// Certificate deployment command; implements the transfer interface and exposes persistence as
	/// settable.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class DeployCertificateCommand : Command<DeployCertificateModel>, ICommandEditable, ICommandTransfer<DeployCertificateModel> {
		public const string GUID = "FCF5A46A-485A-476A-A0FD-9966130EAF0A";

		private bool isEditable = true;

		public override Guid AdapterGuid {
			get { return new Guid("69D9F157-F651-4569-AAAB-8DA097114098"); }
		}

		public override Guid ControllerGuid {
			get { return new Guid("AF172352-A0D1-4740-BA17-B4062A4B9B8F"); }
		}

		public override Guid CommandGuid {
			// GetType() returns the runtime type, so a subclass with its own Guid attribute
			// reports that identifier instead.
			get { return this.GetType().GUID; }
		}

		/// <summary>
		/// Hides the base member with new; it only forwards to base.IsPersistant, so both views
		/// share one value.
		/// </summary>
		public new bool IsPersistant {
			get { return base.IsPersistant; }
			set { base.IsPersistant = value; }
		}

		/// <summary>
		/// Starts true from the field initializer; callers may switch it off.
		/// </summary>
		public bool IsEditable {
			get { return isEditable; }
			set { this.isEditable = value; }
		}

		public bool IsViewable {
			get { return true; }
		}
	} // End Class
} // End Namespace
