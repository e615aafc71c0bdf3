namespace Miletia.Common.Commands.GeneralConfiguration {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Command;
	using Miletia.Common.Models.GeneralConfiguration;

	/// <summary>
	/// File deployment command implementing the download interface for FileDeployModel.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class FileDeployCommand : Command<FileDeployModel>, ICommandDownload<FileDeployModel>, ICommandEditable {
		public const string GUID = "A31F4D00-E772-4BE6-8DB8-88A1DA95C270";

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
