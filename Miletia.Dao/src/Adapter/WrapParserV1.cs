/*
 * Maps data sent by an agent onto the agent's stored record and onto a freshly built inventory.
 * The public Parse checks the runtime type of what it receives and picks one of three routes.
 * AgentInfo is loaded straight onto the agent. For a configuration export, each command's model is
 * applied to the agent through UpdateAgentFromModel. For an inventory export, each command's model
 * goes to base.Parse to fill one new InventoryPoco, and that inventory is loaded onto the agent
 * only when every command succeeded. The Parse(InventoryPoco, ...) overloads follow one pattern:
 * create a POCO, let managerAdapter fill it, and attach it to the inventory only when that load
 * reports success.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.Card;
using Miletia.Manager.Common.Domain.Inventory.Device;
using Miletia.Manager.Common.Domain.Inventory.Drive;
using Miletia.Common.Serialization;
using Miletia.Common.Models.Inventory;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Common.Models.Monitor;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Models.ProfilManagement;
using Miletia.Common.Command;
using Miletia.Common.Agent;

namespace Miletia.Dao.Adapter
{
    /// <summary>
    /// Version du parser
    /// </summary>
    [global::System.Reflection.Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public class WrapParserV1 : WrapParser
    {
        #region Constructor

        /// <summary>
        /// Hands the adapter to the base class; the methods below use it as managerAdapter for
        /// every field mapping.
        /// </summary>
        public WrapParserV1(IManagerAdapter managerAdapter) : base(managerAdapter)
        { }

        #endregion

        #region IParser methodes

        
        /// <summary>
        /// Applies one command model to the agent and returns the adapter's load result. Besides
        /// the load, it stamps an inventory time or a system-date time depending on the model type.
        /// </summary>
        public override bool UpdateAgentFromModel(AgentPoco agent, IModelCommand model)
        { 
            // A null agent is rejected before anything is stamped or loaded, so the caller gets
            // false with no side effects. The export-model overloads below throw on a null agent
            // instead.
            if (agent == null) 
            {
                return false;
            }

            // LastInventory is stamped before the load, so it stays set even when the load returns
            // false.
            if (model is GenerateInventoryModel)
            {
                agent.LastInventory = DateTime.UtcNow;
            }

            // A null model is still logged, as "Unknown model", and is still passed on to Load;
            // only the agent is guarded here.
            this._logger.Debug(string.Format("Update agent {0} with model {1}", agent.Id, (model == null ? "Unknown model" : model.GetType().Name)));
            bool state = managerAdapter.Load<IModelCommand>(agent, model);

            // This stamp comes after the load and does not depend on its result, so a failed
            // system-time load still updates LastUpdateSystemDate.
            if (model is ConfigurationSystemTimeModel)
            {
                agent.LastUpdateSystemDate = DateTime.Now;
            }

            return state;
        }

        /// <summary>
        /// Entry point for anything received from an agent. It routes by runtime type to one of the
        /// private overloads. A null object or any other type matches no branch and returns false
        /// with nothing changed.
        /// </summary>
        public override bool Parse(AgentPoco agent, object obj)
        {
            bool state = false;

            // The casts below cannot yield null, because each one follows a matching is check, so
            // the chosen overload always receives a non-null model.
            if (obj is AgentInfo)
            {
                state = this.Parse(agent, obj as AgentInfo);
            }
            else if (obj is ExportConfigurationModel)
            {
                state = this.Parse(agent, obj as ExportConfigurationModel);
            }
            else if (obj is ExportInventoryModel)
            {
                state = this.Parse(agent, obj as ExportInventoryModel);
            }

            return state;
        }


        #endregion

        #region Private methodes

        /// <summary>
        /// Needs no checks of its own: the adapter does the whole mapping of agent information onto
        /// the agent record, and its result is returned as is.
        /// </summary>
        private bool Parse(AgentPoco agent, AgentInfo agentInfo )
        {
            return this.managerAdapter.Load(agent, agentInfo);
        }

        /// <summary>
        /// Mapping entre module de configuration et Dao
        /// </summary>
        /// <param name="model">Model Xml configuration</param>
        private bool Parse(AgentPoco agent,  ExportConfigurationModel model)
        {
            // Unlike UpdateAgentFromModel, a missing agent here is a caller error and throws,
            // while a missing or empty model only logs and returns false.
            if (agent == null)
            {
                throw new ArgumentNullException("agent");
            }

            if (model == null)
            {
                this._logger.Error("ExportConfigurationModel is null");
                return false;
            }

            if (model.Commands == null)
            {
                this._logger.Error("model.Command is null");
                return false;

            }

            // An empty command list counts as a failure, not as a trivially successful export. For
            // example, zero commands returns false before the loop runs.
            if (model.Commands.Count == 0)
            {
                this._logger.Error("No command in export configuration model");
                return false;
            }

            // The result starts as true and is lowered only inside the loop, so an export whose
            // commands are all well formed returns true.
            bool state = true;
            foreach (ICommand command in model.Commands)
            {
                // Only commands that carry an IModelCommand payload can be applied. Any other
                // command type, including a null entry (logged through command?.GetType()), sets
                // the result to false, and the loop moves on to the next command.
                ICommand<IModelCommand> modelCommand = command as ICommand<IModelCommand>;
                if (modelCommand == null)
                {
                    this._logger.Error(string.Format("Problem during update agent with ExportConfigurationModel: bad command type {0}", command?.GetType()));
                    state = false;
                }
                else if (modelCommand.Model == null)
                {
                    // A well-typed command with no model is skipped and logged only at Debug
                    // level, and it does not lower the result.
                    this._logger.Debug("Problem during update the agent with the command: {0}, model is null", modelCommand.GetType());
                }
                else if (!this.UpdateAgentFromModel(agent, modelCommand.Model))
                {
                    this._logger.Error("Problem during update the agent with the model: {0}", modelCommand.Model.GetType());
                }
            }

            return state;
        }

        /// <summary>
        /// Mapping entre module de configuration et Dao
        /// </summary>
        /// <param name="model">Model Xml configuration</param>
        private bool Parse(AgentPoco agent, ExportInventoryModel model)
        {
            // Same guards as the configuration route: a null agent throws, and a null model, null
            // command list or empty command list logs an error and returns false.
            if (agent == null)
            {
                throw new ArgumentNullException("agent");
            }
            if (model == null)
            {
                this._logger.Error("ExportInventoryModel is null");
                return false;
            }

            if (model.Commands == null)
            {
                this._logger.Error("model.Command is null");
                return false;
            }

            if (model.Commands.Count == 0)
            {
                this._logger.Error("No command in export inventory model");
                return false;
            }

            bool state = true;

            // One inventory collects the output of every command. It reaches the agent only
            // through the single LoadInventory call at the end.
            InventoryPoco inventory = new InventoryPoco();
            foreach (ICommand command in model.Commands)
            {
                // A command whose type is wrong, or whose model fails to parse into the inventory,
                // lowers the result. A command with a null model is skipped at Debug level without
                // lowering it.
                ICommand<IModelCommand> modelCommand = command as ICommand<IModelCommand>;

                if (modelCommand == null)
                {
                    this._logger.Error(string.Format("Problem during update agent with ExportInventoryModel: bad command type {0}", command?.GetType()));
                    state = false;
                }
                else if (modelCommand.Model == null)
                {
                    this._logger.Debug("Problem during update the agent with the command: {0}, model is null", modelCommand.GetType());
                }
                else if (!base.Parse(inventory, modelCommand.Model))
                {
                    this._logger.Error("Problem during update the agent with the model: {0}", modelCommand.Model.GetType());
                    state = false;
                }
            }

            // Because && short-circuits, LoadInventory runs only when no command failed. For
            // example, with three commands where one has the wrong type, state is false,
            // LoadInventory is never called, the partly filled inventory is dropped, and the
            // method returns false.
            return state && managerAdapter.LoadInventory(agent, inventory);
        }

        /// <summary>
        /// Mapping entre le parser Xml et le DAO : EveryModels
        /// </summary>
        /// <param name="model">Xml</param>
        private bool Parse(InventoryPoco inventory, HardwareInformationModel model)
        {
            // A null inventory throws here, while the SystemInformationsModel overload returns
            // false for the same input. A null model just returns false.
            if (inventory == null)
            {
                throw new ArgumentNullException("inventory");
            }
            if (model == null)
            {
                return false;
            }

            bool state = true;
            // Each hardware entry goes back through base.Parse, so one composite model can add
            // items to several inventory collections. A failing entry is logged and lowers the
            // result, but the loop still goes on with the remaining entries.
            foreach (HardwareModel hardwareModel in model.HardwareModelsList)
            {
                if (!base.Parse(inventory, hardwareModel))
                {
                    state = false;
                    this._logger.Error("Error during parse model: {0}", hardwareModel?.GetType());
                }
            }
            return state;
        }

        /// <summary>
        /// Combines five parts of system information into the inventory. Each part is tried even if
        /// an earlier one failed, and any failure makes the overall result false.
        /// </summary>
        private bool Parse(InventoryPoco inventory, SystemInformationsModel model)
        {
            if (inventory == null || model == null)
            {
                return false;
            }

            bool state = true;

            // The computer-system and operating-system parts go through this class's own
            // overloads, chosen by the compile-time types of these properties, so each fills a
            // single inventory field.
            if (!this.Parse(inventory, model.ComputerSystem))
            {
                this._logger.Error("Error while parsing service information");
                state = false;
            }

            if (!this.Parse(inventory, model.OperatingSystem))
            {
                this._logger.Error("Error while parsing service information");
                state = false;
            }

            IModelCommand qfeModels = model.QfeModels;
            // QFE, application and service data are optional. When a part is missing, only a
            // warning is logged and the result stays true, while a part that is present but fails
            // to parse lowers it.
            if (qfeModels == null)
            {
                this._logger.Warn("No QFE information in SystemInformationsModel");
            }
            else if (!base.Parse(inventory, qfeModels))
            {
                this._logger.Error("Error while parsing service information");
                state = false;
            }

            IModelCommand appModel = model.ApplicationsModels;
            if (appModel == null)
            {
                this._logger.Warn("No applications information in SystemInformationsModel");
            }
            else if (!base.Parse(inventory, appModel))
            {
                this._logger.Error("Error while parsing applications information");
                state = false;
            }

            IModelCommand serviceModel = model.Services;
            if (serviceModel == null)
            {
                this._logger.Warn("No services information in SystemInformationsModel");
            }
            else if (!base.Parse(inventory, serviceModel))
            {
                this._logger.Error("Error while parsing service information");
                state = false;
            }

            return state;
        }

        /// <summary>
        /// Template for the list-type overloads below. If either argument is null, it returns false
        /// and changes nothing. Otherwise it creates the list on first use, has the adapter fill a
        /// new POCO, and appends that POCO only when the load succeeds.
        /// </summary>
        private bool Parse(InventoryPoco inventory, ProcessorModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                // The list is created before the load is attempted, so a failed first processor
                // leaves an empty, non-null Processors list rather than null.
                if (inventory.Processors == null)
                {
                    inventory.Processors = new List<ProcessorPoco>();
                }

                ProcessorPoco proc = new ProcessorPoco();
                state = managerAdapter.Load(proc, model);
                if (state)
                {
                    inventory.Processors.Add(proc);
                }
            }

            return state;
        }

        /// <summary>
        /// Single-valued parts such as the BIOS replace the inventory field on each successful
        /// load, so the last successful model wins. A failed load keeps whatever value was set
        /// before.
        /// </summary>
        private bool Parse(InventoryPoco inventory, BiosModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                BiosPoco bios = new BiosPoco();
                state = managerAdapter.Load(bios, model);
                if (state)
                {
                    inventory.Bios = bios;
                }
            }

            return state;
        }

        /// <summary>
        /// Controllers follow the list pattern: the list is created on first call, and only
        /// successfully loaded controllers are appended in arrival order.
        /// </summary>
        private bool Parse(InventoryPoco inventory, ControllerModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                if (inventory.Controllers == null)
                {
                    inventory.Controllers = new List<CardControllerPoco>();
                }

                CardControllerPoco ctrl = new CardControllerPoco();
                state = managerAdapter.Load(ctrl, model);
                if (state)
                {
                    inventory.Controllers.Add(ctrl);
                }
            }

            return state;
        }

        /// <summary>
        /// Memory entries use the list pattern, with one exception for ordering.
        /// </summary>
        private bool Parse(InventoryPoco inventory, MemoryModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                if (inventory.Memories == null)
                {
                    inventory.Memories = new List<CardMemoryPoco>();
                }

                CardMemoryPoco mem = new CardMemoryPoco();
                state = managerAdapter.Load(mem, model);
                if (state)
                {
                    // An entry whose Info is "SystemInformations" goes to the front, and all
                    // others are appended. For example, hardware entries A and B followed by a
                    // system entry S give the order S, A, B.
                    if (model.Info == "SystemInformations")
                    {
                        inventory.Memories.Insert(0, mem);
                    }
                    else
                    {
                        inventory.Memories.Add(mem);
                    }
                }
            }

            return state;
        }

        /// <summary>
        /// Sound cards follow the list pattern, so a failed load adds nothing but still leaves the
        /// Sounds list created.
        /// </summary>
        private bool Parse(InventoryPoco inventory, SoundCardModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                if (inventory.Sounds == null)
                {
                    inventory.Sounds = new List<CardSoundPoco>();
                }

                CardSoundPoco sound = new CardSoundPoco();
                state = managerAdapter.Load(sound, model);
                if (state)
                {
                    inventory.Sounds.Add(sound);
                }
            }

            return state;
        }

        /// <summary>
        /// Video cards follow the same list pattern as the other card types.
        /// </summary>
        private bool Parse(InventoryPoco inventory, VideoCardModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                if (inventory.Videos == null)
                {
                    inventory.Videos = new List<CardVideoPoco>();
                }

                CardVideoPoco video = new CardVideoPoco();
                state = managerAdapter.Load(video, model);
                if (state)
                {
                    inventory.Videos.Add(video);
                }
            }

            return state;
        }

        /// <summary>
        /// Keyboards follow the list pattern: null inputs give false, and only successful loads are
        /// appended.
        /// </summary>
        private bool Parse(InventoryPoco inventory, KeyboardModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                if (inventory.Keyboards == null)
                {
                    inventory.Keyboards = new List<DeviceKeyboardPoco>();
                }

                DeviceKeyboardPoco keyboard = new DeviceKeyboardPoco();
                state = managerAdapter.Load(keyboard, model);
                if (state)
                {
                    inventory.Keyboards.Add(keyboard);
                }
            }

            return state;
        }

        /// <summary>
        /// The Active Directory path is single-valued, so a later successful model overwrites
        /// PathAD.
        /// </summary>
        private bool Parse(InventoryPoco inventory, ActiveDirectoryInformationModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                ActiveDirectoryGroupPathPoco pathAD = new ActiveDirectoryGroupPathPoco();
                state = managerAdapter.Load(pathAD, model);
                if (state)
                {
                    inventory.PathAD = pathAD;
                }
            }

            return state;
        }

        /// <summary>
        /// Point-of-service devices follow the list pattern, appending in the order the models are
        /// parsed.
        /// </summary>
        private bool Parse(InventoryPoco inventory, PointOfServiceModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                if (inventory.PointOfServices == null)
                {
                    inventory.PointOfServices = new List<DevicePointOfServicePoco>();
                }

                DevicePointOfServicePoco pos = new DevicePointOfServicePoco();
                state = managerAdapter.Load(pos, model);
                if (state)
                {
                    inventory.PointOfServices.Add(pos);
                }
            }

            return state;
        }

        /// <summary>
        /// Monitors follow the list pattern: the list is created on first call, and the item is
        /// added only when the load succeeds.
        /// </summary>
        private bool Parse(InventoryPoco inventory, MonitorModel model)
        {
            bool state = false;
            if (inventory != null && model != null)
            {
                if (inventory.Monitors == null)
                {
                    inventory.Monitors = new List<DeviceMonitorPoco>();
                }

                DeviceMonitorPoco monitor = new DeviceMonitorPoco();
                state = managerAdapter.Load(monitor, model);
                if (state)
                {
                    inventory.Monitors.Add(monitor);
                }
            }

            return state;
        }

        /// <summary>
        /// Pointing devices follow the same list pattern.
        /// </summary>
        private bool Parse(InventoryPoco inventory, PointingDeviceModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                if (inventory.Pointings == null)
                {
                    inventory.Pointings = new List<DevicePointingPoco>();
                }

                DevicePointingPoco pointing = new DevicePointingPoco();
                state = managerAdapter.Load(pointing, model);
                if (state)
                {
                    inventory.Pointings.Add(pointing);
                }
            }

            return state;
        }

        /// <summary>
        /// Printers follow the list pattern, so duplicates are not filtered and each successful
        /// model adds one entry.
        /// </summary>
        private bool Parse(InventoryPoco inventory, PrinterModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                if (inventory.Printers == null)
                {
                    inventory.Printers = new List<DevicePrinterPoco>();
                }

                DevicePrinterPoco printer = new DevicePrinterPoco();
                state = managerAdapter.Load(printer, model);
                if (state)
                {
                    inventory.Printers.Add(printer);
                }
            }

            return state;
        }

        /// <summary>
        /// CD-ROM drives follow the list pattern.
        /// </summary>
        private bool Parse(InventoryPoco inventory, CDROMDriveModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                if (inventory.Cdroms == null)
                {
                    inventory.Cdroms = new List<DriveCdromPoco>();
                }

                DriveCdromPoco cdrom = new DriveCdromPoco();
                state = managerAdapter.Load(cdrom, model);
                if (state)
                {
                    inventory.Cdroms.Add(cdrom);
                }
            }

            return state;
        }

        /// <summary>
        /// Disk models are appended to the Disks list, which is shared with the
        /// DiskDriveInformationsModel overload that inserts at the front.
        /// </summary>
        private bool Parse(InventoryPoco inventory, DiskDriveModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                if (inventory.Disks == null)
                {
                    inventory.Disks = new List<DriveDiskPoco>();
                }

                DriveDiskPoco disk = new DriveDiskPoco();
                state = managerAdapter.Load(disk, model);
                if (state)
                {
                    inventory.Disks.Add(disk);
                }
            }

            return state;
        }

        /// <summary>
        /// Accepts a floppy-drive model without storing anything and always returns true, even for
        /// null arguments, so it never causes a failure.
        /// </summary>
        private bool Parse(InventoryPoco inventory, FloppyDriveModel model)
        {
            return true;
        }

        /// <summary>
        /// Partitions follow the list pattern.
        /// </summary>
        private bool Parse(InventoryPoco inventory, PartitionModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                if (inventory.Partitions == null)
                {
                    inventory.Partitions = new List<DrivePartitionPoco>();
                }

                DrivePartitionPoco partition = new DrivePartitionPoco();
                state = managerAdapter.Load(partition, model);
                if (state)
                {
                    inventory.Partitions.Add(partition);
                }
            }

            return state;
        }

        /// <summary>
        /// The motherboard is single-valued: each successful load replaces MotherBoard, and a
        /// failed load keeps the previous one.
        /// </summary>
        private bool Parse(InventoryPoco inventory, BaseBoardModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                MotherboardPoco motherboard = new MotherboardPoco();
                state = managerAdapter.Load(motherboard, model);
                if (state)
                {
                    inventory.MotherBoard = motherboard;
                }

            }

            return state;
        }

        /// <summary>
        /// Port connectors follow the list pattern.
        /// </summary>
        private bool Parse(InventoryPoco inventory, PortConnectorModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                if (inventory.Connectors == null)
                {
                    inventory.Connectors = new List<PortConnectorPoco>();
                }

                PortConnectorPoco connector = new PortConnectorPoco();
                state = managerAdapter.Load(connector, model);
                if (state)
                {
                    inventory.Connectors.Add(connector);
                }
            }

            return state;
        }

        /// <summary>
        /// These disks share the Disks list with DiskDriveModel, but each one is inserted at index
        /// 0, so the latest one ends up first. For example, disk D1 followed by information disks
        /// I1 and I2 gives the order I2, I1, D1.
        /// </summary>
        private bool Parse(InventoryPoco inventory, DiskDriveInformationsModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                if (inventory.Disks == null)
                {
                    inventory.Disks = new List<DriveDiskPoco>();
                }

                DriveDiskPoco disk = new DriveDiskPoco();
                state = managerAdapter.Load(disk, model);
                if (state)
                {
                    inventory.Disks.Insert(0, disk);
                }
            }

            return state;
        }

        /// <summary>
        /// Each QFE model becomes one QfePoco appended to Qfes, following the list pattern.
        /// </summary>
        private bool Parse(InventoryPoco inventory, QfeModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                if (inventory.Qfes == null)
                {
                    inventory.Qfes = new List<QfePoco>();
                }

                QfePoco qfe = new QfePoco();

                state = managerAdapter.Load(qfe, model);
                if (state)
                {
                    inventory.Qfes.Add(qfe);
                }
            }

            return state;
        }

        /// <summary>
        /// Fills ApplicationsInstalled, which is a separate list from ApplicationsRunning filled by
        /// the ApplicationModel overload.
        /// </summary>
        private bool Parse(InventoryPoco inventory, ApplicationsModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                if (inventory.ApplicationsInstalled == null)
                {
                    inventory.ApplicationsInstalled = new List<ApplicationInstalledPoco>();
                }

                ApplicationInstalledPoco application = new ApplicationInstalledPoco();

                state = managerAdapter.Load(application, model);
                if (state)
                {
                    inventory.ApplicationsInstalled.Add(application);
                }
            }

            return state;
        }

        /// <summary>
        /// Services follow the list pattern, appending in parse order.
        /// </summary>
        private bool Parse(InventoryPoco inventory, ServiceModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                if (inventory.Services == null)
                {
                    inventory.Services = new List<ServicePoco>();
                }

                ServicePoco service = new ServicePoco();
                state = managerAdapter.Load(service, model);
                if (state)
                {
                    inventory.Services.Add(service);
                }
            }

            return state;
        }

        /// <summary>
        /// Fills ApplicationsRunning, one entry per successfully loaded application model.
        /// </summary>
        private bool Parse(InventoryPoco inventory, ApplicationModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                if (inventory.ApplicationsRunning == null)
                {
                    inventory.ApplicationsRunning = new List<ApplicationRunningPoco>();
                }

                ApplicationRunningPoco application = new ApplicationRunningPoco();
                state = managerAdapter.Load(application, model);
                if (state)
                {
                    inventory.ApplicationsRunning.Add(application);
                }
            }

            return state;
        }

        /// <summary>
        /// Network interfaces follow the list pattern.
        /// </summary>
        private bool Parse(InventoryPoco inventory, NetworkInterfaceModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                if (inventory.Networks == null)
                {
                    inventory.Networks = new List<NetworkPoco>();
                }

                NetworkPoco network = new NetworkPoco();

                state = managerAdapter.Load(network, model);
                if (state)
                {
                    inventory.Networks.Add(network);
                }
            }

            return state;
        }

        /// <summary>
        /// Reached from the SystemInformationsModel overload. The computer record is single-valued
        /// and is set only on a successful load.
        /// </summary>
        private bool Parse(InventoryPoco inventory, ComputerSystemInformationsModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                ComputerPoco computer = new ComputerPoco();
                state = managerAdapter.Load(computer, model);
                if (state)
                {
                    inventory.Computer = computer;
                }
            }

            return state;
        }

        /// <summary>
        /// Also reached from the SystemInformationsModel overload. A failed load leaves any earlier
        /// OperatingSystem value in place.
        /// </summary>
        private bool Parse(InventoryPoco inventory, OperatingSystemInformationsModel model)
        {
            bool state = false;

            if (inventory != null && model != null)
            {
                OperatingSystemPoco os = new OperatingSystemPoco();
                state = managerAdapter.Load(os, model);
                if (state)
                {
                    inventory.OperatingSystem = os;
                }
            }

            return state;
        }

        /// <summary>
        /// Monitoring samples for RAM, CPU and temperature store nothing in the inventory and
        /// always return true, so they never make an export fail.
        /// </summary>
        private bool Parse(InventoryPoco inventory, MonitorRamModel model)
        {
            return true;
        }

        private bool Parse(InventoryPoco inventory, MonitorCpuModel model)
        {
            return true;
        }

        private bool Parse(InventoryPoco inventory, MonitorTempModel model)
        {
            return true;
        }

        /// <summary>
        /// Stores nothing. The result reports only whether a model was supplied, so a null modem
        /// model counts as a failure.
        /// </summary>
        private bool Parse(InventoryPoco inventory, ModemModel model)
        {
            return model != null;
        }

        #endregion
    }
}
