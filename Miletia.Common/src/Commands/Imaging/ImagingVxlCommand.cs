namespace Miletia.Common.Commands.Imaging {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Command;
	using Miletia.Common.Models.Imaging;

	/// <summary>
	/// Imaging command that is editable by default and always viewable.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class ImagingVxlCommand : Command<ImagingVxlModel>, ICommandEditable {

		/// <summary>
		/// La GUID
		/// </summary>
		public const string GUID = "8A95AE59-938B-4B12-919F-6940F2E41F9B";

		/// <summary>
		/// Starts true; ImagingCommand starts false instead.
		/// </summary>
		private bool isEditable = true;

		public override Guid CommandGuid {
			get { return typeof(ImagingVxlCommand).GUID; }
		}

		public override Guid ControllerGuid {
			get { return new Guid("EE1A9951-73EC-4286-B788-D07C337CDB9C"); }
		}

		public override Guid AdapterGuid {
			// Uses its own adapter, while the other imaging commands share a different one.
			get { return new Guid("9364F4E4-F71C-46D5-B98A-A8221D198F1D"); }
		}

		public bool IsEditable {
			get { return isEditable; }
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
