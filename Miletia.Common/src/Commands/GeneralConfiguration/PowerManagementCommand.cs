namespace Miletia.Common.Commands.GeneralConfiguration {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Command;
	using Miletia.Common.Models.GeneralConfiguration;

	/// <summary>
	/// Power command that can block other work, depending on its model.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class PowerManagementCommand : Command<PowerManagementModel>, ICommandEditable, IBlockingCommand {

		public const string GUID = "87107B77-8649-4A84-ADEB-9D72A5282474";

		private bool isEditable = true;

		public override Guid AdapterGuid {
			get { return new Guid("BA2BA5F8-238D-44F3-93A1-6AA6A1298924"); }
		}

		public override Guid ControllerGuid {
			get { return new Guid("A50CBD4A-C3A4-4A05-88C5-109B89A6873E"); }
		}

		public override Guid CommandGuid {
			get { return typeof(PowerManagementCommand).GUID; }
		}

		/// <summary>
		/// Blocking only when a model is set and it asks for a shutdown or reboot; a null model
		/// returns false instead of throwing.
		/// </summary>
		public bool IsBlocking() {
			return base.Model != null && this.Model.IsShutdownOrReboot();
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
