using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Commands.Inventory;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Windows;
using Command = Miletia.Common.Command;

namespace Miletia.Adapter.Windows.Inventory
{
	/** <summary>Command entry of InventoryAdapter: each inventory command is answered by the
		matching private function.</summary> */
	public partial class InventoryAdapter
	{
		public IModel Do(Command.ICommand<IModelCommand> command)
		{
			if (command == null)
			{
				Logger.GetLogger(this).Error("The command passed in parameters is null");
				return new ModelError { MessageNumber = 3145730, Message = "The command passed in parameters is null" };
			}
			if (command is HardwareInformationCommand)
				return GetHardwareInformation(command.Model as HardwareInformationModel);
			if (command is SystemInformationsCommand)
				return SystemInformations();
			if (command is DiskDriveInformationsCommand)
				return DiskDriveInformations();
			if (command is GetPartitionCommand)
				return GetPartition();
			if (command is InstalledSoftwareInformationsCommand)
				return InstalledSoftwareInformations();
			if (command is MemoryInformationsCommand)
				return MemoryInformations();
			if (command is NetworksInformationLightCommand)
				return NetworksInformationLight();
			if (command is NetworkInformationsCommand)
				return NetworkInformations();
			if (command is OperatingSystemInformationsCommand)
				return GetOperatingSystemInformations();
			if (command is ProcessorInformationsCommand)
				return ProcessorInformations();
			if (command is GetInfoCommand)
				return GetPosPeripherals();
			if (command is QuickFixEngineeringInformationsCommand)
				return QuickFixEngineeringInformations();
			Logger.GetLogger(this).Error("The command passed in parameters is not supported by InventoryAdapter");
			return new ModelError { MessageNumber = 3145729, Message = "The command passed in parameters is not supported by InventoryAdapter" };
		}

		/// <summary>The updates installed on the system (Win32_QuickFixEngineering).</summary>
		private IModelList<QfeModel> QuickFixEngineeringInformations()
		{
			var updates = UtilsWMI.GetWmiObject("Win32_QuickFixEngineering") ?? new List<Dictionary<string, string>>();
			return new ModelList<QfeModel>(updates.Select(x => new QfeModel
			{
				HotFixId = x["HotFixID"],
				Name = x["Caption"],
				Description = x["Description"],
				InstalledBy = x["InstalledBy"],
				InstalledOn = x["InstalledOn"]
			}));
		}
	}
}
