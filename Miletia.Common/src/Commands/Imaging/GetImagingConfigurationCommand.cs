namespace Miletia.Common.Commands.Imaging {
	using System;
	using System.Runtime.InteropServices;

	using Miletia.Common.Models;

	/// <summary>
	/// Requests the imaging configuration; typed on the general IModelCommand rather than a
	/// dedicated model.
	/// </summary>
	[Serializable]
	[Guid(GUID)]
	public class GetImagingConfigurationCommand : Command<IModelCommand> {

		/// <summary>
		/// La GUID
		/// </summary>
		public const string GUID = "AB075F7E-E602-4249-B3BD-B99B5B45F65A";

		public override Guid CommandGuid {
			get { return typeof(GetImagingConfigurationCommand).GUID; }
		}

		public override Guid ControllerGuid {
			get { return new Guid("EE1A9951-73EC-4286-B788-D07C337CDB9C"); }
		}

		/// <summary>
		/// Same adapter and controller as ImagingCommand.
		/// </summary>
		public override Guid AdapterGuid {
			get { return new Guid("f39d94ac-9a8f-3584-96b3-81c86804abff"); }
		}
	} // End Class
} // End Namespace
