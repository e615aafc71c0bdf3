namespace Miletia.Common.Commands.GeneralConfiguration {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Command;
	using Miletia.Common.Models.GeneralConfiguration;

	/// <summary>
	/// File upload command with settable persistence and editability.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class UploadFileCommand : Command<UploadFileModel>, ICommandEditable {
		public const string GUID = "165B0779-3323-4F4F-A357-E92755D34598";

		private bool isEditable = true;

		public override Guid AdapterGuid {
			get { return new Guid("BA2BA5F8-238D-44F3-93A1-6AA6A1298924"); }
		}

		public override Guid ControllerGuid {
			get { return new Guid("A50CBD4A-C3A4-4A05-88C5-109B89A6873E"); }
		}

		public override Guid CommandGuid {
			get { return typeof(UploadFileCommand).GUID; }
		}

		/// <summary>
		/// Hides the base member with new; it only forwards to base.IsPersistant, so both views
		/// share one value.
		/// </summary>
		public new bool IsPersistant {
			get { return base.IsPersistant; }
			set { base.IsPersistant = value; }
		}

		public bool IsEditable {
			get { return this.isEditable; }
			set { this.isEditable = value; }
		}

		/// <summary>
		/// Fixed at true; no setter exists.
		/// </summary>
		public bool IsViewable {
			get { return true; }
		}
	}
}
