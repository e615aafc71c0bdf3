/*
 * Collects a Windows machine's inventory: hardware, system, partition, software, network and
 * operating-system data, mostly read through UtilsWMI queries. Point-of-sale peripherals are the
 * exception; they come from the JSON output of an external executable that the agent service
 * launches. GetInventory refreshes the WMI query cache, then has Utils.ProcessCommand build
 * hardware, system and network commands for this adapter, keeping only the non-null ones.
 * GetHardwareInformation walks the category flags of one HardwareInformationModel and appends each
 * requested category's devices to its HardwareModelsList through AddHardware.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Miletia.Common;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Commands.Inventory;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Serialization;
using Miletia.Common.Utils;
using Miletia.Common.Windows;
using Command = Miletia.Common.Command;
using Utils=Miletia.Common.Utils.Utils;

namespace Miletia.Adapter.Windows.Inventory
{
	/** <summary>Inventory Adapter class.</summary>
		<remarks>The Guid identifies this Adapter.</remarks> */
	[Guid("F815858B-680D-4307-A13F-0A0EEA338BB9")]
	[CompatiblePlatforms(PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows)]
	public partial class InventoryAdapter : IAdapterInventory, IAdapter, IAdapter<Command.ICommand<IModelCommand>>
	{
		/// <summary>The agent service used to execute commands.</summary>
		public IExecutor AgentService { get; private set; }

		/// <summary>Creates the adapter with the given agent service.</summary>
		public InventoryAdapter(IExecutor agentService)
		{
			// GetPosPeripherals calls ExecuteCommand on this service without a null check, so the
			// adapter needs a non-null executor to inventory POS peripherals.
			AgentService = agentService;
		}

		/// <summary>Indicates whether the adapter is available.</summary>
		public bool IsAvailable()
		{
			// No runtime check is made; the adapter always reports itself as available.
			return true;
		}

		#region Private functions

		/// <summary>
		/// Runs "&lt;ProductName&gt;.PosManager.exe" through the agent with a 60000 ms timeout and
		/// reads its JSON output. For example, a product name "Shop" launches
		/// "Shop.PosManager.exe". When there is no output or the agent returns an error, the result
		/// is an empty list.
		/// </summary>
		private IModelList<HardwareModel> GetPosPeripherals()
		{
			Logger.GetLogger(this).Debug("Start GetPosPeripherals()");
			IModelList<HardwareModel> posModels = new ModelList<HardwareModel>();
			IModel result = AgentService.ExecuteCommand(new LaunchCmdCommand
				{
					Model = new LaunchCmdModel
					{
						Path = string.Format("{0}.PosManager.exe", OemConfiguration.ProductName),
						Type = ScriptType.ApplicationExe,
						Timeout = 60000
					}
				}).ResponseValue;

			var model = result as LaunchCmdModel;
			if (model != null)
			{
				// Only the first output buffer is deserialized; any further buffers are ignored.
				IList<byte[]> outputList = model.Output;
				if (outputList.Count > 0)
				{
					//Deserialize the result List
					var jsonSerializer = new JsonSerializer();
					using (Stream stream = new MemoryStream(outputList[0]))
					{
						// The "as" cast gives null when the JSON holds some other type, so this
						// method can return null instead of an empty list; AddHardware accepts
						// null.
						posModels = jsonSerializer.DeSerialize(stream) as IModelList<HardwareModel>;
					}
				}
			}
			else if (result is ModelError)
			{
				// An error is only logged here; posModels stays the empty list created above.
				Logger.GetLogger(this).Warn("Error while getting the PosPeripherals data");
			}

			//Log
			if(posModels != null && posModels.Count > 0) 
			{			
				Logger.GetLogger(this).Debug("GetPosPeripherals operation was successfull");
				
				foreach (HardwareModel hardwareModel in posModels)
				{
					var posModel = hardwareModel as PointOfServiceModel;
					if (posModel != null)
					{
						// NoError maps to Connected and Unknown maps to Unknown; every other error
						// type maps to Disconnected. Entries that are not PointOfServiceModel keep
						// their State unchanged.
						posModel.State = (posModel.ErrorType == PosErrorType.NoError) ? ConnectionState.Connected :
							(posModel.ErrorType == PosErrorType.Unknown) ? ConnectionState.Unknown : ConnectionState.Disconnected;

						Logger.GetLogger(this).Debug("Pos peripheral found : {0}", posModel.ModelName);
					}
				}
			}
			return posModels;
		}
		
		/// <summary>
		/// Returns null when WMI yields no system information; the QFE list is attached only to a
		/// non-null result.
		/// </summary>
		private SystemInformationsModel SystemInformations()
		{
			var systemInformations = UtilsWMI.GetSystemInformations();
			if (systemInformations != null)
			{
				systemInformations.QfeModels = QuickFixEngineeringInformations();
			}
			return systemInformations;
		}	
			
		/// <summary>
		/// A null request is replaced by a model built with the argument true. Categories are
		/// appended in a fixed order: POS peripherals first, video cards last. The same model is
		/// filled and returned, so entries already in its HardwareModelsList stay ahead of the new
		/// ones.
		/// </summary>
		private HardwareInformationModel GetHardwareInformation(HardwareInformationModel model = null) 
		{
			Logger.GetLogger(this).Debug("Start HardwareInformationCommand");
			
			if (model == null) 
			{
				model = new HardwareInformationModel(true);
			}			

			// Unlike the other categories, this one launches an external process and can wait up
			// to the 60 s timeout.
			if (model.PeripheralPos) 
			{
				AddHardware(model, GetPosPeripherals());
			}

			if (model.BaseBoard) 
			{
				AddHardware(model, UtilsWMI.GetBaseBoard());
			}
			
			if (model.Bios) 
			{
				AddHardware(model, UtilsWMI.GetBiosInfo());
			}
			
			if (model.CDRomDrives) 
			{
				AddHardware(model, UtilsWMI.GetCdRomInfo());
			}
		
			if (model.ControllerCards) 
			{
				AddHardware(model, UtilsWMI.GetSystemControllers());
			}
			
			if (model.DiskDrives) 
			{
				AddHardware(model, UtilsWMI.GetInfoStorage());
			}
			
			if (model.FloppyDrives) 
			{
				AddHardware(model, UtilsWMI.GetFloppyInfo());
			}
			
			if (model.Keyboards) 
			{
				AddHardware(model, UtilsWMI.GetKeyboard());
			}
			
			if (model.Memories) 
			{
				AddHardware(model, UtilsWMI.GetInfoMemory());
			}
			
			if (model.Modems) 
			{
				AddHardware(model, UtilsWMI.GetModems());
			}
			
			if (model.Monitors) 
			{
				AddHardware(model, UtilsWMI.GetMonitors());
			}
			
			if (model.NetworkCards) 
			{
				AddHardware(model, UtilsWMI.GetNetworkAdapters());
			}
			
			if (model.Partitions) 
			{
				AddHardware(model, UtilsWMI.GetInfoPartition());
			}

			if (model.PointingDevices) 
			{
				AddHardware(model, UtilsWMI.GetPointingDevices());
			}
			
			if (model.Printers) 
			{
				AddHardware(model, UtilsWMI.GetPrinters());
			}
			
			if (model.PortConnectors) 
			{
				AddHardware(model, UtilsWMI.GetPortConnectors());
			}
			
			if (model.Processors) 
			{
				AddHardware(model, UtilsWMI.GetInfoProcessor());
			}

			if (model.SoundCards) 
			{
				AddHardware(model, UtilsWMI.GetSoundDevices());
			}
			
			if (model.TapeDrives) 
			{
				AddHardware(model, UtilsWMI.GetTapeDriveInfo());
			}
			
			if (model.VideoCards) 
			{
				AddHardware(model, UtilsWMI.GetVideoCard());
			}
								
			return model;
		}
		
		private DiskDriveInformationsModel DiskDriveInformations()
		{
			Logger.GetLogger(this).Debug("Start DiskDriveInformationsCommand()");
			return UtilsWMI.GetDiskDrive();
		}

		/// <summary>
		/// Only fixed drives are listed; removable, network and optical drives are skipped. Sizes
		/// are stored as decimal byte strings, so a TotalSize of 500107862016 becomes
		/// "500107862016".
		/// </summary>
		private IModelList<PartitionModel> GetPartition()
		{
			Logger.GetLogger(this).Debug("Start GetPartition()");

			var partitionInformations = new ModelList<PartitionModel>();

			foreach (DriveInfo drive in DriveInfo.GetDrives())
			{
				if (drive.DriveType == DriveType.Fixed)
				{
					var partition = new PartitionModel
						{
							Letter = drive.Name,
							Type = drive.DriveType.ToString(),
							FileSystem = drive.DriveFormat,
							VolumeName = drive.VolumeLabel,
							FreeSpace = drive.TotalFreeSpace.ToString(),
							TotalSize = drive.TotalSize.ToString()
						};
					partitionInformations.Add(partition);
				}
			}

			return partitionInformations;
		}

		private IModelList<ApplicationsModel> InstalledSoftwareInformations()
		{
			Logger.GetLogger(this).Debug("Start InstalledSoftwareInformations()");
			return UtilsWMI.GetInstalledSoftware();
		}

		/// <summary>
		/// No memory data is gathered; the caller receives a ModelWarning with message number 1 and
		/// the message text as its only parameter.
		/// </summary>
		private IModel MemoryInformations()
		{
			string message = "The MemoryInformations method is no more used.";
			Logger.GetLogger(this).Warn(message);

			var warningModel = new ModelWarning();
			warningModel.MessageNumber = 1;
			warningModel.MessageParams = new []{ message };
			return warningModel;
		}

		/// <summary>
		/// Copies six fields of each adapter into a lighter model, so it runs the full WMI adapter
		/// query through NetworkInformations.
		/// </summary>
		private NetworksBaseModel NetworksInformationLight()
		{
			var networksInformationLight = new NetworksBaseModel();

			//Process network adapters
			foreach (NetworkInterfaceModel networkAdapter in NetworkInformations())
			{
				networksInformationLight.Add(new NetworkBaseModel
					{
						IpAddress = networkAdapter.IpAddress, 
						MacAddress = networkAdapter.MacAddress, 
						Netmask = networkAdapter.Netmask, 
						NetworkAddress = networkAdapter.NetworkAddress,
						Hostname = networkAdapter.Hostname,
						SettingId = networkAdapter.SettingId,
					});
			}

			return networksInformationLight;
		}

		private NetworkInterfacesModel NetworkInformations()
		{
			Logger.GetLogger(this).Debug("Start NetworkInformations()");

			var networkInformations = new NetworkInterfacesModel();

			//Process network adapters
			foreach (HardwareModel networkAdapter in UtilsWMI.GetNetworkAdapters())
			{
				// A direct cast, so every item from GetNetworkAdapters must be a
				// NetworkInterfaceModel or an InvalidCastException is thrown.
				var model = (NetworkInterfaceModel) networkAdapter;
				networkInformations.Add(model);
			}
			return networkInformations;
		}

		private OperatingSystemInformationsModel GetOperatingSystemInformations()
		{
			return UtilsWMI.GetOperatingSystem(true);
		}

        /// <summary>
        /// Overwrites OsName from registry markers. The three WPA checks are not exclusive, so a
        /// later match wins: with both POSReady and WEPOS keys present, the name ends as "WEPOS
        /// 2009". Each opened key is closed as soon as it is found.
        /// </summary>
        private void OperatingSystemTrueName(OperatingSystemInformationsModel operatingSystemAdapters)
        {
            RegistryKey wpakeys = Registry.LocalMachine.OpenSubKey(@"SYSTEM\WPA\POSReady");
            if (wpakeys != null)
            {
                operatingSystemAdapters.OsName = "POSReady 2009";
                wpakeys.Close();
            }

            wpakeys = Registry.LocalMachine.OpenSubKey(@"SYSTEM\WPA\WES");
            if (wpakeys != null)
            {
                operatingSystemAdapters.OsName = "Windows Embedded Standard 2009";
                wpakeys.Close();
            }

            wpakeys = Registry.LocalMachine.OpenSubKey(@"SYSTEM\WPA\WEPOS");
            if (wpakeys != null)
            {
                operatingSystemAdapters.OsName = "WEPOS 2009";
                wpakeys.Close();
            }

            // OsAndSp must be non-null here. The Embedded Standard branch can override a 2009 name
            // set above. It checks POSReady, then ThinPC, then WEPOS, and otherwise falls back to
            // "Windows Embedded Standard 7".
            if (operatingSystemAdapters.OsAndSp.Contains("Microsoft Windows Embedded Standard"))
            {
                wpakeys = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MICROSOFT\POSReady");
                if (wpakeys != null)
                {
                    operatingSystemAdapters.OsName = "POSReady 7";
                    wpakeys.Close();
                }
                else
                {
                    wpakeys = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MICROSOFT\ThinPC");
                    if (wpakeys != null)
                    {
                        operatingSystemAdapters.OsName = "ThinPC 7";
                        wpakeys.Close();
                    }
                    else
                    {
                        wpakeys = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MICROSOFT\WEPOS");
                        if (wpakeys != null)
                        {
                            operatingSystemAdapters.OsName = "WEPOS 7";
                            wpakeys.Close();
                        }
                        else
                        {
                            operatingSystemAdapters.OsName = "Windows Embedded Standard 7";
                        }
                    }
                }
            }

            // An exact comparison, so an OsAndSp value with any suffix, such as a service pack,
            // does not match.
            if (operatingSystemAdapters.OsAndSp == "Microsoft Windows Embedded 8")
            {
                operatingSystemAdapters.OsName = "Windows Embedded 8";
            }
        }
					
        private ProcessorModel ProcessorInformations()
        {
            // This entry message is logged at Info level, not at Debug like the other entry
            // messages.
            Logger.GetLogger(this).Info("Debug ProcessorInformations()");
            return UtilsWMI.GetProcessor();
        }
		
		#endregion Private functions
	
		#region Public Functions
		
		/// <summary>Get the list of PortCommands to perform the inventory.</summary>
		/// <returns>The list of port commands.</returns>
		public IList<Command.ICommand<IModelCommand>> GetInventory() 
		{
			// Commands are added in a fixed order (hardware, system, network); null results are
			// skipped, so the list holds zero to three commands.
			var commandList = new List<Command.ICommand<IModelCommand>>();

			// Force a refresh of the Query repository for not having the same result when calling the commands
			UtilsWMI.ForceRefresh();

			#region GetHardwareInformation

			// Each ProcessCommand call names both the command type and the model type it carries;
			// a null result means that command is left out.
			HardwareInformationCommand hardwareCommand = Utils.ProcessCommand<HardwareInformationCommand, HardwareInformationModel>(this);
			if (hardwareCommand != null)
			{
				commandList.Add(hardwareCommand);
			}

			#endregion GetHardwareInformation

			#region GetSystemInformations

			SystemInformationsCommand systemCommand = Utils.ProcessCommand<SystemInformationsCommand, SystemInformationsModel>(this);
			if (systemCommand != null)
			{
				commandList.Add(systemCommand);
			}

			#endregion GetSystemInformations

			#region GetNetworkInformations

			NetworkInformationsCommand networkCommand = Utils.ProcessCommand<NetworkInformationsCommand, NetworkInterfacesModel>(this);
			if (networkCommand != null)
			{
				commandList.Add(networkCommand);
			}

			#endregion GetNetworkInformations
			
			return commandList;
		}
		
		#endregion Public Functions
		
		#region Static Methods

		/// <summary>
		/// A null or empty list is ignored, and null entries are skipped. The rest are appended in
		/// order with no duplicate check, so adding the same category twice duplicates its devices.
		/// </summary>
		private static void AddHardware<T>(HardwareInformationModel hardwareInformationModel, IModelList<T> models) where T : HardwareModel
		{
			if (models == null || models.Count <= 0)
			{
				return;
			}
			foreach (T model in models)
			{
				if (model != null)
				{
					hardwareInformationModel.HardwareModelsList.Add(model);
				}
			}
		}

		#endregion Static Methods
	}
}
