/*
 * Gathers machine inventory for the agent. Do maps each inventory command to a method of this
 * class, and most of these methods read from abstract probes that a platform-specific subclass
 * supplies. GetHardwareInformation and SystemInformations call several probes in turn, each inside
 * its own try block, so a probe that throws is logged and the others still fill the model. The
 * list results from the hardware probes are merged into one HardwareModelsList, and null entries
 * are skipped. The executor given to the constructor runs further commands, as
 * NetworkInformationLight does.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.Inventory;
using Miletia.Common.Models;
using Miletia.Common.Models.Inventory;
using Miletia.Toolkit.Logging;

namespace Miletia.Agent.Core.Adapters
{
    /// <summary>
    /// Subclasses supply only the probes; the dispatching, the merging of hardware lists and the
    /// reading of partitions stay here.
    /// </summary>
    public abstract class AdapterInventoryBase : IAdapterInventory
    {

        /// <summary>
        /// Set once by the subclass constructor. It runs the network command for
        /// NetworkInformationLight and is exposed through AgentService.
        /// </summary>
        private readonly IExecutor _agentService;

        public IExecutor AgentService => _agentService;

        protected AdapterInventoryBase(IExecutor executor)
        {
            this._agentService = executor;
        }

        /// <summary>
        /// When the incoming model is a HardwareInformationModel, its boolean flags choose which
        /// categories are probed, and the same object receives the results and is returned, so a
        /// caller's model is filled in place. A null model or any other type is replaced by a new
        /// model built with true.
        /// </summary>
        public IModel GetHardwareInformation(IModelCommand modelCommand = null)
        {
            Logger.GetLogger(this).Debug("Start HardwareInformationCommand");

            var inventory = modelCommand as HardwareInformationModel ?? new HardwareInformationModel(true);

            if (inventory.BaseBoard)
            {
                try
                {
                    // Each category has its own try block, so an exception from one probe is
                    // logged and the later categories still run. Items that earlier categories
                    // already added stay in the list.
                    this.addModelToHardwareInformation(inventory, GetBaseBoard());
                }
                catch (System.Exception ex)
                {
                    Logger.GetLogger(this).Error(ex.Message, ex);
                }
            }

            if (inventory.Bios)
            {
                try
                {
                    this.addModelToHardwareInformation(inventory, GetBiosInfo());
                }
                catch (System.Exception ex)
                {
                    Logger.GetLogger(this).Error(ex.Message, ex);
                }
            }

            if (inventory.ControllerCards)
            {
                try
                {
                    this.addModelToHardwareInformation(inventory, ControllerInformations());
                }
                catch (System.Exception ex)
                {
                    Logger.GetLogger(this).Error(ex.Message, ex);
                }
            }

            if (inventory.DiskDrives)
            {
                try
                {
                    this.addModelToHardwareInformation(inventory, GetDiskDrives());
                }
                catch (System.Exception ex)
                {
                    Logger.GetLogger(this).Error(ex.Message, ex);
                }
            }

            if (inventory.Memories)
            {
                try
                {
                    // With no argument, overload resolution picks the protected parameterless
                    // MemoryInformations that returns a hardware list, not the public one whose
                    // parameter is optional. A candidate that needs no default arguments wins the
                    // tie.
                    this.addModelToHardwareInformation(inventory, MemoryInformations());
                }
                catch (System.Exception ex)
                {
                    Logger.GetLogger(this).Error(ex.Message, ex);
                }
            }

            if (inventory.Modems)
            {
                try
                {
                    this.addModelToHardwareInformation(inventory, ModemInformations());
                }
                catch (System.Exception ex)
                {
                    Logger.GetLogger(this).Error(ex.Message, ex);
                }
            }

            if (inventory.NetworkCards)
            {
                try
                {
                    this.addModelToHardwareInformation(inventory, GetNetworkAdapters());
                }
                catch (System.Exception ex)
                {
                    Logger.GetLogger(this).Error(ex.Message, ex);
                }
            }

            if (inventory.Partitions)
            {
                try
                {
                    // GetPartitions is implemented in this class rather than by the subclass, and
                    // it reads local drives directly.
                    this.addModelToHardwareInformation(inventory, GetPartitions());
                }
                catch (System.Exception ex)
                {
                    Logger.GetLogger(this).Error(ex.Message, ex);
                }
            }

            if (inventory.Processors)
            {
                try
                {
                    // ProcessorInformations returns one model, so it goes through the single-item
                    // overload. If the result is not a ProcessorModel, the cast yields null and
                    // nothing is added.
                    this.addModelToHardwareInformation(inventory, ProcessorInformations() as ProcessorModel);
                }
                catch (System.Exception ex)
                {
                    Logger.GetLogger(this).Error(ex.Message, ex);
                }
            }

            if (inventory.SoundCards)
            {
                try
                {
                    this.addModelToHardwareInformation(inventory, SoundInformations());
                }
                catch (System.Exception ex)
                {
                    Logger.GetLogger(this).Error(ex.Message, ex);
                }
            }

            if (inventory.VideoCards)
            {
                try
                {
                    this.addModelToHardwareInformation(inventory, VideoInformations());
                }
                catch (System.Exception ex)
                {
                    Logger.GetLogger(this).Error(ex.Message, ex);
                }
            }

            return inventory;
        }

        /// <summary>
        /// Ignores its argument and builds a new SystemInformationsModel on every call. Each
        /// section is fetched in its own try block, so a section that fails is only logged and its
        /// property stays unset.
        /// </summary>
        public IModel SystemInformations(IModelCommand modelCommand = null)
        {
            Logger.GetLogger(this).Debug("Start SystemInformationsCommand()");

            SystemInformationsModel inventory = new SystemInformationsModel();

            try
            {
                Logger.GetLogger(this).Info("Get Operating System Informations");
                // The as casts here and below mean that a probe returning an unexpected type
                // leaves its property null instead of throwing.
                inventory.OperatingSystem = OperatingSystemInformations() as OperatingSystemInformationsModel;
            }
            catch (System.Exception ex)
            {
                Logger.GetLogger(this).Error(ex.Message, ex);
            }

            try
            {
                Logger.GetLogger(this).Info("Get Processor Informations");
                inventory.Processor = ProcessorInformations() as ProcessorModel;
            }
            catch (System.Exception ex)
            {
                Logger.GetLogger(this).Error(ex.Message, ex);
            }

            try
            {
                Logger.GetLogger(this).Info("Get ComputerSystem Informations");
                inventory.ComputerSystem = GetComputerSystem();
            }
            catch (System.Exception ex)
            {
                Logger.GetLogger(this).Error(ex.Message, ex);
            }

            try
            {
                Logger.GetLogger(this).Info("Get QFE System Informations");
                inventory.QfeModels = QuickFixEngineeringInformations() as IModelList<QfeModel>;
            }
            catch (System.Exception ex)
            {
                Logger.GetLogger(this).Error(ex.Message, ex);
            }

            try
            {
                Logger.GetLogger(this).Info("Get Installed Software Informations");
                inventory.ApplicationsModels = InstalledSoftwareInformations() as IModelList<ApplicationsModel>;
            }
            catch (System.Exception ex)
            {
                Logger.GetLogger(this).Error(ex.Message, ex);
            }

            return inventory;
        }

        public IModel DiskDriveInformations(IModelCommand modelCommand = null)
        {
            return modelCommand;
        }

        public IModel MemoryInformations(IModelCommand modelCommand = null)
        {
            return modelCommand;
        }

        /// <summary>
        /// Builds a reduced copy of the full network inventory by running the network command
        /// through the executor; if the response is not a list of NetworkInterfaceModel the
        /// result is an empty list.
        /// </summary>
        public IModel NetworkInformationLight(IModelCommand modelCommand = null)
        {
            var networkBaseInformations = new NetworksBaseModel();

            var networkInformationsCommand = new NetworkInformationsCommand();
            var model = this.AgentService.ExecuteCommand(networkInformationsCommand).ResponseValue as IModelList<NetworkInterfaceModel>;
            if (model != null)
            {
                // Only six addressing fields are copied from each interface into a new
                // NetworkBaseModel. Everything else in the full network model is dropped.
                networkBaseInformations.AddRange(model.Select(m => new NetworkBaseModel {
                    IpAddress = m.IpAddress,
                    MacAddress = m.MacAddress,
                    Netmask = m.Netmask,
                    NetworkAddress = m.NetworkAddress,
                    Hostname = m.Hostname,
                    SettingId = m.SettingId
                }));
            }
            return networkBaseInformations;
        }

        public IModel GetPartition(IModelCommand modelCommand = null)
        {
            return modelCommand;
        }

        /// <summary>
        /// The abstract members below are the platform probes a subclass must supply. The hardware
        /// ones return lists that GetHardwareInformation merges.
        /// </summary>
        public abstract IModel InstalledSoftwareInformations(IModelCommand modelCommand = null);

        public abstract IModel NetworkInformations(IModelCommand modelCommand = null);

        public abstract IModel OperatingSystemInformations(IModelCommand modelCommand = null);

        public abstract IModel ProcessorInformations(IModelCommand modelCommand = null);

        public abstract IModel QuickFixEngineeringInformations(IModelCommand modelCommand = null);

        protected abstract IModelList<HardwareModel> GetBaseBoard();

        protected abstract IModelList<HardwareModel> GetBiosInfo();

        protected abstract IModelList<HardwareModel> GetNetworkAdapters();

        protected abstract ComputerSystemInformationsModel GetComputerSystem();

        protected abstract IModelList<DiskDriveModel> GetDiskDrives();

        protected abstract string GetSmartStatus(string diskName);

        protected abstract IModelList<HardwareModel> MemoryInformations();

        protected abstract IModelList<HardwareModel> SoundInformations();

        protected abstract IModelList<HardwareModel> VideoInformations();

        protected abstract IModelList<HardwareModel> CdromInformations();

        protected abstract IModelList<HardwareModel> ControllerInformations();

        protected abstract IModelList<HardwareModel> ModemInformations();

        /// <summary>
        /// Adds every non-null item of a probe's list, and a null or empty list adds nothing. The
        /// generic constraint lets lists of any HardwareModel subtype, such as DiskDriveModel or
        /// PartitionModel, share this path.
        /// </summary>
        private void addModelToHardwareInformation<T>(HardwareInformationModel inventory, IModelList<T> models) where T : HardwareModel
        {
            if (models == null || models.Count <= 0)
            {
                return;
            }

            foreach (var model in models)
            {
                this.addModelToHardwareInformation(inventory, model);
            }
        }

        /// <summary>
        /// This single-item form handles each list entry and also the processor model; a null model
        /// is ignored without logging.
        /// </summary>
        private void addModelToHardwareInformation(HardwareInformationModel inventory, HardwareModel model)
        {
            if (model != null)
            {
                inventory.HardwareModelsList.Add(model);
            }
        }

        /// <summary>
        /// Reports only drives whose type is Fixed, so removable, network and optical drives are
        /// left out. Free and total space are DriveInfo byte counts written as decimal strings; for
        /// example, one gibibyte free becomes "1073741824".
        /// </summary>
        private IModelList<PartitionModel> GetPartitions()
        {
            Logger.GetLogger(this).Info("GetPartition()");

            ModelList<PartitionModel> partitions = new ModelList<PartitionModel>();

            DriveInfo[] drives = DriveInfo.GetDrives();
            // For a drive that is not ready, reading DriveFormat, VolumeLabel or the sizes throws
            // IOException, which ends the whole query. GetHardwareInformation then logs the error
            // and adds no partitions. Letter holds the drive's root name, such as C:\ on Windows.
            partitions.AddRange(drives.Where(drive => drive.DriveType == DriveType.Fixed).Select(drive => new PartitionModel() {
                Letter = drive.Name,
                Type = drive.DriveType.ToString(),
                FileSystem = drive.DriveFormat,
                VolumeName = drive.VolumeLabel,
                FreeSpace = drive.TotalFreeSpace.ToString(),
                TotalSize = drive.TotalSize.ToString()
            }));

            Logger.GetLogger(this).Info("return GetPartition : {0} partitions found", partitions.Count);
            return partitions;
        }


        /// <summary>
        /// The inventory adapter reports itself as available unconditionally.
        /// </summary>
        public bool IsAvailable()
        {
            return true;
        }

        /// <summary>
        /// The commands that make up a full inventory.
        /// </summary>
        public IList<ICommand<IModelCommand>> GetInventory()
        {
            // Lists nine commands. Do also handles NetworksInformationLightCommand and
            // GetPartitionCommand, but they are not included here.
            return new List<ICommand<IModelCommand>>
            {
                new HardwareInformationCommand(), new SystemInformationsCommand(), new DiskDriveInformationsCommand(),
                new MemoryInformationsCommand(), new NetworkInformationsCommand(), new OperatingSystemInformationsCommand(),
                new ProcessorInformationsCommand(), new InstalledSoftwareInformationsCommand(), new QuickFixEngineeringInformationsCommand()
            };
        }

        /// <summary>
        /// Chooses the method by the command's runtime type and passes it the command's Model. A
        /// null command or any unlisted type falls to the default branch and gets a ModelError
        /// naming the type; the name part is empty when the command is null.
        /// </summary>
        public IModel Do(ICommand<IModelCommand> command)
        {
            switch (command)
            {
                case HardwareInformationCommand _: return GetHardwareInformation(command.Model);
                case SystemInformationsCommand _: return SystemInformations(command.Model);
                case DiskDriveInformationsCommand _: return DiskDriveInformations(command.Model);
                // With one argument, this call resolves to the public MemoryInformations, not the
                // protected probe.
                case MemoryInformationsCommand _: return MemoryInformations(command.Model);
                case NetworksInformationLightCommand _: return NetworkInformationLight(command.Model);
                case GetPartitionCommand _: return GetPartition(command.Model);
                case InstalledSoftwareInformationsCommand _: return InstalledSoftwareInformations(command.Model);
                case NetworkInformationsCommand _: return NetworkInformations(command.Model);
                case OperatingSystemInformationsCommand _: return OperatingSystemInformations(command.Model);
                case ProcessorInformationsCommand _: return ProcessorInformations(command.Model);
                case QuickFixEngineeringInformationsCommand _: return QuickFixEngineeringInformations(command.Model);
                default:
                    return new ModelError { MessageNumber = 1060865, Message = "The command is not supported by the inventory adapter, " + command?.GetType().FullName };
            }
        }
    }
}
