namespace Miletia.Common.Commands.Imaging {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Command;
	using Miletia.Common.Models.Imaging;

	/// <summary>
	/// Imaging command that starts non-editable but stays viewable.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class ImagingCommand : Command<ImagingModel>, ICommandEditable {
		/// <summary>
		/// La GUID
		/// </summary>
		public const string GUID = "C80A9844-9EB0-47A0-9D7D-D1EB5A0068D6";

		/// <summary>
		/// Starts false, so a new instance is read-only until IsEditable is set.
		/// </summary>
		private bool isEditable = false;

		public override Guid CommandGuid {
			get { return typeof(ImagingCommand).GUID; }
		}

		public override Guid ControllerGuid {
			get { return new Guid("EE1A9951-73EC-4286-B788-D07C337CDB9C"); }
		}

		public override Guid AdapterGuid {
			get { return new Guid("f39d94ac-9a8f-3584-96b3-81c86804abff"); }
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
