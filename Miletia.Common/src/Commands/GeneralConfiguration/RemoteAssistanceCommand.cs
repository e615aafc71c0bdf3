namespace Miletia.Common.Commands.GeneralConfiguration {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Command;
	using Miletia.Common.Models.GeneralConfiguration;

	/// <summary>
	/// Remote assistance command that always reports itself as persistent.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class RemoteAssistanceCommand : Command<RemoteAssistanceModel>, ICommandEditable {

		public const string GUID = "9CF05578-18C4-40A2-A6B8-366F1B1BCE5F";

		private bool isEditable = true;

		public override Guid AdapterGuid {
			get { return new Guid("BA2BA5F8-238D-44F3-93A1-6AA6A1298924"); }
		}

		public override Guid ControllerGuid {
			get { return new Guid("A50CBD4A-C3A4-4A05-88C5-109B89A6873E"); }
		}

		public override Guid CommandGuid {
			get { return typeof(RemoteAssistanceCommand).GUID; }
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
