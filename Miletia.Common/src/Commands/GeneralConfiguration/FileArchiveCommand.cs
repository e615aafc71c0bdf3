namespace Miletia.Common.Commands.GeneralConfiguration {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Command;
	using Miletia.Common.Models.GeneralConfiguration;

	/// <summary>
	/// Archive command implementing the upload interface for FileArchiveModel.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class FileArchiveCommand : Command<FileArchiveModel>, ICommandUpload<FileArchiveModel>, ICommandEditable {
		public const string GUID = "3B2EFD6C-EC60-4412-8562-49DB47BA057E";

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
