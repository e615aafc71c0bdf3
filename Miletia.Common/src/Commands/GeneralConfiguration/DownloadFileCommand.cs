namespace Miletia.Common.Commands.GeneralConfiguration {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Command;
	using Miletia.Common.Models.GeneralConfiguration;

	/// <summary>
	/// File download command; implements both the transfer and download interfaces for
	/// DownloadFileModel.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class DownloadFileCommand : Command<DownloadFileModel>, ICommandTransfer<DownloadFileModel>, ICommandDownload<DownloadFileModel>, ICommandEditable {
		public const string GUID = "CD77CB6F-770A-456F-B9E9-F0A817FB6922";

		private bool isEditable = true;

		public override Guid AdapterGuid {
			get { return new Guid("BA2BA5F8-238D-44F3-93A1-6AA6A1298924"); }
		}

		public override Guid ControllerGuid {
			get { return new Guid("A50CBD4A-C3A4-4A05-88C5-109B89A6873E"); }
		}

		public override Guid CommandGuid {
			// Read from the Guid attribute, so changing the GUID constant changes the routing
			// identifier.
			get { return typeof(DownloadFileCommand).GUID; }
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
