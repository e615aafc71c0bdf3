namespace Miletia.Common.Commands.DeviceSecurity {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Command;
	using Miletia.Common.Models.DeviceSecurity;

	/// <summary>
	/// Auto-logon command that always reports itself as persistent.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class AutoLogonCommand : Command<Autologon>, ICommandEditable {
		public const string GUID = "4D87ADDE-ED6A-4D3C-91A6-8800A16F54FF";

		private bool isEditable = true;

		public override Guid AdapterGuid {
			get { return new Guid("69D9F157-F651-4569-AAAB-8DA097114098"); }
		}

		public override Guid ControllerGuid {
			// Shares the device security adapter but uses its own controller.
			get { return new Guid("E941CA16-A0DB-4859-A300-B1A4A2325250"); }
		}

		public override Guid CommandGuid {
			get { return typeof(AutoLogonCommand).GUID; }
		}

		/// <summary>
		/// Overrides rather than hides, so every access, including through the base type, returns
		/// true.
		/// </summary>
		public override bool IsPersistant {
			get { return true; }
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
	}
}
