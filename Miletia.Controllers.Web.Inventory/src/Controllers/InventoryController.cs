/*
 * Serves the inventory pages for the single agent that the current request identifies.
 * PeripheralsInformationModule loads that agent, merges keyboards, pointing devices, printers and
 * point-of-service devices into one list, filters it by a category number and sorts it for a
 * partial view. GetInventory runs the Extract helpers, which append hardware models to one shared
 * list. JsonifyInventory then groups that list by runtime type and calls, by reflection, the
 * public Build…Grid method named after each type to get that category's grid layout, and attaches
 * the serialized rows to it. CreatePluginTable and CreateMonitoringTable return only grid layouts,
 * whose rows the client loads from the URL set on each layout. The GenerateInventoryModule post
 * queues an inventory command and then a plugin command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Newtonsoft.Json;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.Common;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Dao.Adapter;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.Card;
using Miletia.Manager.Common.Domain.Inventory.Device;
using Miletia.Manager.Common.Domain.Inventory.Drive;
using Miletia.Manager.Common.Grid;

namespace Miletia.Controllers.Web.Inventory.Controllers
{
    /// <summary>
    /// The attribute gives this controller type a fixed GUID, which reflection can read through
    /// Type.GUID.
    /// </summary>
    [System.Runtime.InteropServices.Guid("3680AD67-49EB-4F59-B336-3FE43474CD61")]
    public class InventoryController : WebController
    {
        /// <summary>
        /// The base constructor is given null. This class declares no fields, so apart from what it
        /// reaches through its base type, every action works only with locals built during its own
        /// request.
        /// </summary>
        public InventoryController() : base(null)
        {
        }

        #region Peripherals

        /// <summary>
        /// With no query string the defaults apply, so a plain request returns every peripheral
        /// kind sorted by name in ascending order. An unrecognized sidx still reaches the sort
        /// step, because none of the parameters is checked before the agent is loaded.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "singleView_right")]
        public ActionResult PeripheralsInformationModule(string sidx = "Name", string sord = "asc", int type = 0)
        {
            // Declared with the base model type so that keyboard, pointing, printer and
            // point-of-service models can share one list. The filter step below may replace it
            // with a new, narrower list.
            var peripherals = new List<HardwareModel>();

            // A missing agent returns 404, and a missing inventory gives an empty list.
            AgentPoco agent = daoFactory.CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());
            if (agent == null)
            {
                return new HttpNotFoundResult();
            }
            // The adapter is chosen for this agent and this request's transaction. Every Extract
            // call in this action goes through it, one item at a time.
            IManagerAdapter managerAdapter = AdapterFactory.GetManagerAdapter(agent, Transaction);

            // The four peripheral kinds are merged into one list of HardwareModel so they can be
            // filtered and sorted together as a single grid.
            foreach (DeviceKeyboardPoco keyboard in agent.Inventory?.Keyboards ?? Enumerable.Empty<DeviceKeyboardPoco>())
            {
                // Kinds are appended in a fixed order: keyboards, pointing devices, printers, then
                // point-of-service devices. OrderBy is a stable sort, so two peripherals with the
                // same sort key keep this insertion order after sorting.
                peripherals.Add(managerAdapter.Extract<DeviceKeyboardPoco, KeyboardModel>(keyboard));
            }

            foreach (DevicePointingPoco pointing in agent.Inventory?.Pointings ?? Enumerable.Empty<DevicePointingPoco>())
            {
                peripherals.Add(managerAdapter.Extract<DevicePointingPoco, PointingDeviceModel>(pointing));
            }

            foreach (DevicePrinterPoco printer in agent.Inventory?.Printers ?? Enumerable.Empty<DevicePrinterPoco>())
            {
                peripherals.Add(managerAdapter.Extract<DevicePrinterPoco, PrinterModel>(printer));
            }

            foreach (DevicePointOfServicePoco pos in agent.Inventory?.PointOfServices ?? Enumerable.Empty<DevicePointOfServicePoco>())
            {
                peripherals.Add(managerAdapter.Extract<DevicePointOfServicePoco, PointOfServiceModel>(pos));
            }

            // type, sidx and sord are echoed back exactly as received so that the view can show
            // the current filter and sort. Because this happens before filtering, an unmatched
            // type such as 9 is still echoed, even though it filters nothing and selects no
            // dropdown entry.
            ViewData["type"] = type;
            ViewData["sidx"] = sidx;
            ViewData["sord"] = sord;
            // This names the only sort key that ApplySortOnPeripherals recognizes.
            ViewData["sorters"] = new[] { "Name" };

            // Filtering runs before sorting, and it also fills ViewData["listType"] for the
            // category dropdown. The view therefore depends on this call even when type is 0.
            peripherals = ApplyFilterOnPeripherals(type, peripherals);
            // Sorting works on the already filtered list, so the key selector only runs for
            // peripherals of the chosen category.
            IOrderedEnumerable<HardwareModel> items = ApplySortOnPeripherals(sidx, sord, peripherals);

            // OrderBy is deferred, so SortPeripheralModelByName runs for each item only when
            // ToList enumerates the sequence here. The view receives a materialized list, not a
            // lazy query.
            return PartialView(items.ToList());
        }

        /// <summary>
        /// Returns null for any sidx other than "Name", and the caller's items.ToList() then
        /// throws. Any new sort key has to be added both here and in the "sorters" list. Every sord
        /// value other than "asc" sorts in descending order.
        /// </summary>
        private IOrderedEnumerable<HardwareModel> ApplySortOnPeripherals(string sidx, string sord, List<HardwareModel> models)
        {            
            // Stays null unless a known sort key matches below.
            IOrderedEnumerable<HardwareModel> ret = null;

            if (sidx == "Name")
            {
                // The comparison with "asc" is case-sensitive, so "ASC" or an empty string sorts
                // descending. Keys are compared with the default string comparer, so a null key,
                // such as a keyboard with no description, sorts before every non-null name in
                // ascending order and after them in descending order.
                ret = sord == "asc" ? models.OrderBy(x => SortPeripheralModelByName(x)) : models.OrderByDescending(x => SortPeripheralModelByName(x));
            }

            return ret;
        }

        /// <summary>
        /// Each peripheral kind is sorted by a different property: description for keyboards and
        /// pointing devices, Name for printers, ModelName for point-of-service devices. Other types
        /// sort as an empty string. The switch matches on the exact runtime type name, so
        /// subclasses fall into the empty-string case.
        /// </summary>
        private string SortPeripheralModelByName(HardwareModel model)
        {
            // This is the key for any model whose runtime type name is not one of the four below.
            string ret = string.Empty;

            // Only the simple type name is compared, without its namespace. This differs from
            // ApplyFilterOnPeripherals, which uses "is" checks that also accept subclasses.
            switch (model.GetType().Name)
            {
                case "KeyboardModel":
                    // The Description value is used as it is, so a null description gives a null
                    // key and not an empty string.
                    ret = ((KeyboardModel)model).Description;
                    break;
                case "PointingDeviceModel":
                    ret = ((PointingDeviceModel)model).Description;
                    break;
                case "PrinterModel":
                    // Printers are keyed by Name, and Name is also the first column of the printer
                    // grid.
                    ret = ((PrinterModel)model).Name;
                    break;
                case "PointOfServiceModel":
                    // Point-of-service devices are keyed by ModelName, unlike the other three
                    // kinds.
                    ret = ((PointOfServiceModel)model).ModelName;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// The numbers 1 to 4 here must match the Value of each dropdown item. Type 0, or any value
        /// not listed, leaves the list unfiltered and selects no dropdown item.
        /// </summary>
        private List<HardwareModel> ApplyFilterOnPeripherals(int type, List<HardwareModel> models)
        {
            // The "no selection" entry has Value "0", which matches the default type parameter, so
            // an unfiltered request shows this entry as the current choice. Every call builds
            // fresh items, so Selected flags never carry over from one request to the next.
            var noSelection = new SelectListItem() { Text = "-- " + Localization.Instance["Peripherals_ChooseCategory"] + " --", Value = "0" };
            var Pointing = new SelectListItem() { Text = Localization.Instance["Inventory_GetInfo_GridCol_PointingDevice_Title"], Value = "1" };
            var Keyboard = new SelectListItem() { Text = Localization.Instance["Inventory_GetInfo_GridCol_Keyboard_Title"], Value = "2" };
            var Printer = new SelectListItem() { Text = Localization.Instance["Inventory_GetInfo_GridCol_Printer_Title"], Value = "3" };
            var Pos = new SelectListItem() { Text = Localization.Instance["Inventory_GetInfo_GridCol_Pos_Title"], Value = "4" };

            // Only one case can match, so at most one dropdown item is marked Selected.
            switch (type)
            {
                case 1:
                    Pointing.Selected = true;
                    // The "is" test keeps instances of subclasses of the category model as well.
                    // Each matched case builds a new list, while an unmatched type returns the
                    // caller's list unchanged.
                    models = models.Where(x => x is PointingDeviceModel).ToList();
                    break;
                case 2:
                    Keyboard.Selected = true;
                    models = models.Where(x => x is KeyboardModel).ToList();
                    break;
                case 3:
                    Printer.Selected = true;
                    models = models.Where(x => x is PrinterModel).ToList();
                    break;
                case 4:
                    Pos.Selected = true;
                    models = models.Where(x => x is PointOfServiceModel).ToList();
                    break;
            }

            // The order of this list is the order shown in the dropdown. It differs from the order
            // in which the action merges the kinds, so the numbers 1 to 4 follow this dropdown
            // order and not the merge order.
            ViewData["listType"] = new List<SelectListItem>() { noSelection, Pointing, Keyboard, Printer, Pos };

            // For types 1 to 4 this is a new list that holds only that category. Otherwise it is
            // the same instance that was passed in.
            return models;
        }
        #endregion

        #region Hardware

        /// <summary>
        /// Networks are read from the agent itself and not from agent.Inventory, so this step can
        /// add rows even when the agent has no inventory. Each NetworkInterfaceModel it adds ends
        /// up in the grid from BuildNetworkInterfaceModelGrid.
        /// </summary>
        private void ExtractNetworks(AgentPoco agent, IManagerAdapter managerAdapter, IModelList<HardwareModel> hardwareList)
        {
            if (agent.Networks != null)
            {
                Logger.GetLogger(this).Debug("Extract networks");

                foreach (NetworkPoco nw in agent.Networks)
                {
                    var ni = managerAdapter.Extract<NetworkPoco, NetworkInterfaceModel>(nw);

                    // Items for which Extract returns null are dropped, so the network grid's row
                    // count can be lower than the number of network records.
                    if (ni != null)
                    {
                        hardwareList.Add(ni);
                    }
                }
            }
        }

        /// <summary>
        /// The motherboard is a single object, so this adds at most one BaseBoardModel row, which
        /// BuildBaseBoardModelGrid lays out.
        /// </summary>
        private void ExtractMotherboard(InventoryPoco inventory, IManagerAdapter managerAdapter, IModelList<HardwareModel> hardwareList)
        {
            if (inventory.MotherBoard != null)
            {
                Logger.GetLogger(this).Debug("Extract motherboard");

                BaseBoardModel bb = managerAdapter.Extract<MotherboardPoco, BaseBoardModel>(inventory.MotherBoard);

                if (bb != null)
                {
                    hardwareList.Add(bb);
                }
            }
        }

        /// <summary>
        /// Like the motherboard, the BIOS gives at most one BiosModel row. This step only runs for
        /// agents that are not macOS.
        /// </summary>
        private void ExtractBios(InventoryPoco inventory, IManagerAdapter managerAdapter, IModelList<HardwareModel> hardwareList)
        {
            if (inventory.Bios != null)
            {
                Logger.GetLogger(this).Debug("Extract bios");

                BiosModel bios = managerAdapter.Extract<BiosPoco, BiosModel>(inventory.Bios);

                if (bios != null)
                {
                    hardwareList.Add(bios);
                }
            }
        }

        /// <summary>
        /// DiskDriveModel rows end up in the BuildDiskDriveModelGrid layout. Their Size column
        /// shows the string that is set below, not a raw number.
        /// </summary>
        private void ExtractDisks(InventoryPoco inventory, IManagerAdapter managerAdapter, IModelList<HardwareModel> hardwareList)
        {
            if (inventory.Disks != null)
            {
                Logger.GetLogger(this).Debug("Extract disks");

                // Disks are listed in index order so that they line up with the disk grouping used
                // for partitions.
                foreach (DriveDiskPoco disk in inventory.Disks.OrderBy(x => x.Index))
                {
                    // Size is overwritten only when Extract returns a model, so a skipped disk
                    // leaves no trace in the list.
                    var diskDrive = managerAdapter.Extract<DriveDiskPoco, DiskDriveModel>(disk);

                    if (diskDrive != null)
                    {
                        // A size of zero or less is treated as unknown, so the cell is left empty
                        // instead of showing a formatted "0".
                        diskDrive.Size = disk.Size <= 0 
                            ? null 
                            : Utils.FormatSize(disk.Size);

                        hardwareList.Add(diskDrive);
                    }
                }
            }
        }

        /// <summary>
        /// The PartitionModel rows that this method adds are laid out by BuildPartitionModelGrid.
        /// That builder reads agent.Inventory.Partitions again to decide which columns to hide.
        /// </summary>
        private void ExtractPartitions(InventoryPoco inventory, IManagerAdapter managerAdapter, IModelList<HardwareModel> hardwareList)
        {
            if (inventory.Partitions != null)
            {
                Logger.GetLogger(this).Debug("Extract partitions");

                // The disk list is captured once so that each partition below can look up its
                // disk's name. It may be null even when partitions exist.
                IList<DriveDiskPoco> disks = inventory.Disks;

                // The partitions are ordered by disk index and then by partition index within each
                // disk, so the grid lists disk 0's partitions in order, then disk 1's. Partitions
                // with a null DiskIndex sort first.
                foreach (DrivePartitionPoco partition in 
                    inventory.Partitions
                    .OrderBy(x => x.DiskIndex)
                    .GroupBy(x => x.DiskIndex)
                    .SelectMany(x => x.OrderBy(p => p.Index)))
                {
                    // A partition for which Extract returns null is skipped before any formatting,
                    // so it adds nothing to the grid.
                    var partitionDrive = managerAdapter.Extract<DrivePartitionPoco, PartitionModel>(partition);
                    if (partitionDrive == null)
                    {
                        continue;
                    }

                    // Free space is formatted even when it is zero. This differs from disks and
                    // memories, whose zero sizes are left empty, so a full partition still shows a
                    // free-space value.
                    partitionDrive.FreeSpace = Utils.FormatSize(partition.Free);
                    // A zero size would divide by zero, so in that case the free space is shown
                    // without a percentage. For example, Free = 25 and Size = 200 gives "(12.5%)"
                    // after the formatted size.
                    if (partition.Size != 0)
                    {
                        // Multiplying by 100.0 makes the division floating-point, so Free = 1 and
                        // Size = 3 gives 33.3 rather than the integer 33. Math.Round rounds a
                        // midpoint to the even digit by default, and the interpolated string
                        // formats the double with the current culture, so the decimal separator
                        // follows the server's culture.
                        double percentFree = Math.Round(partition.Free * 100.0 / partition.Size, 1);
                        partitionDrive.FreeSpace = $"{partitionDrive.FreeSpace} ({percentFree}%)";
                    }

                    // When the inventory has no disk list, DiskName keeps whatever value Extract
                    // gave it.
                    if (disks != null)
                    {
                        if (partition.DiskIndex != null)
                        {
                            // SingleOrDefault throws if two disks share the same index. That
                            // exception is not caught here and ends the whole GetInventory
                            // request.
                            partitionDrive.DiskName = disks
                                .SingleOrDefault(x => x.Index == partition.DiskIndex)?.Name;
                        }
                    }

                    // The total size is formatted for every partition, including a zero size,
                    // which gets no percentage above.
                    partitionDrive.TotalSize = Utils.FormatSize(partition.Size);

                    hardwareList.Add(partitionDrive);
                }
            }
        }

        /// <summary>
        /// MemoryModel rows end up in the BuildMemoryModelGrid layout. A size of zero or less is
        /// left null there, just as for disks.
        /// </summary>
        private void ExtractMemories(InventoryPoco inventory, IManagerAdapter managerAdapter, IModelList<HardwareModel> hardwareList)
        {
            if (inventory.Memories != null)
            {
                Logger.GetLogger(this).Debug("Extract memories");

                foreach (CardMemoryPoco memory in inventory.Memories)
                {
                    var memoryResult = managerAdapter.Extract<CardMemoryPoco, MemoryModel>(memory);

                    if (memoryResult != null)
                    {
                        // The grid's Size column shows this preformatted string. No formatter is
                        // set on that column.
                        memoryResult.Size = memory.Size <= 0 
                            ? null
                            : Utils.FormatSize(memory.Size);

                        hardwareList.Add(memoryResult);
                    }
                }
            }
        }

        /// <summary>
        /// Processors are added as Extract returns them, with no extra formatting. The CPU speed
        /// column gets its formatting from the grid column in BuildProcessorModelGrid.
        /// </summary>
        private void ExtractProcessors(InventoryPoco inventory, IManagerAdapter managerAdapter, IModelList<HardwareModel> hardwareList)
        {
            if (inventory.Processors != null)
            {
                Logger.GetLogger(this).Debug("Extract processors");

                foreach (ProcessorPoco processor in inventory.Processors)
                {
                    var processorResult = managerAdapter.Extract<ProcessorPoco, ProcessorModel>(processor);

                    if (processorResult != null)
                    {
                        hardwareList.Add(processorResult);
                    }
                }
            }
        }

        /// <summary>
        /// VideoCardModel rows are laid out by BuildVideoCardModelGrid. This step runs only for
        /// agents that are not macOS.
        /// </summary>
        private void ExtractVideos(InventoryPoco inventory, IManagerAdapter managerAdapter, IModelList<HardwareModel> hardwareList)
        {
            if (inventory.Videos != null)
            {
                Logger.GetLogger(this).Debug("Extract video cards");

                foreach (CardVideoPoco video in inventory.Videos)
                {
                    var videoCard = managerAdapter.Extract<CardVideoPoco, VideoCardModel>(video);

                    if (videoCard == null)
                    {
                        continue;
                    }

                    // Video memory of zero or less is left null, so the right-aligned Memory
                    // column is empty instead of showing a formatted zero.
                    videoCard.Memory = video.MemoryQuantity <= 0 
                        ? null 
                        : Utils.FormatSize(video.MemoryQuantity);

                    hardwareList.Add(videoCard);
                }
            }
        }

        /// <summary>
        /// Monitors keep the order in which the inventory lists them. Their rows are laid out by
        /// BuildMonitorModelGrid.
        /// </summary>
        private void ExtractMonitors(InventoryPoco inventory, IManagerAdapter managerAdapter, IModelList<HardwareModel> hardwareList)
        {
            if (inventory.Monitors != null)
            {
                Logger.GetLogger(this).Debug("Extract monitors");

                foreach (DeviceMonitorPoco monitor in inventory.Monitors)
                {
                    var monitorResult = managerAdapter.Extract<DeviceMonitorPoco, MonitorModel>(monitor);

                    if (monitorResult != null)
                    {
                        hardwareList.Add(monitorResult);
                    }
                }
            }
        }

        /// <summary>
        /// Each CardSoundPoco becomes a SoundCardModel, and that runtime type name makes
        /// JsonifyInventory call BuildSoundCardModelGrid.
        /// </summary>
        private void ExtractSounds(InventoryPoco inventory, IManagerAdapter managerAdapter, IModelList<HardwareModel> hardwareList)
        {
            if (inventory.Sounds != null)
            {
                Logger.GetLogger(this).Debug("Extract sound cards");

                foreach (CardSoundPoco sound in inventory.Sounds)
                {
                    var soundCard = managerAdapter.Extract<CardSoundPoco, SoundCardModel>(sound);

                    if (soundCard != null)
                    {
                        hardwareList.Add(soundCard);
                    }
                }
            }
        }

        /// <summary>
        /// Each DriveCdromPoco becomes a CDROMDriveModel. The type name's exact casing matters,
        /// because JsonifyInventory looks up BuildCDROMDriveModelGrid by that name.
        /// </summary>
        private void ExtractCdroms(InventoryPoco inventory, IManagerAdapter managerAdapter, IModelList<HardwareModel> hardwareList)
        {
            if (inventory.Cdroms != null)
            {
                Logger.GetLogger(this).Debug("Extract CD-ROM drives");

                foreach (DriveCdromPoco cdrom in inventory.Cdroms)
                {
                    var cdromResult = managerAdapter.Extract<DriveCdromPoco, CDROMDriveModel>(cdrom);

                    if (cdromResult != null)
                    {
                        hardwareList.Add(cdromResult);
                    }
                }
            }
        }

        /// <summary>
        /// Each PortConnectorPoco becomes a PortConnectorModel, whose grid is built by
        /// BuildPortConnectorModelGrid.
        /// </summary>
        private void ExtractConnectors(InventoryPoco inventory, IManagerAdapter managerAdapter, IModelList<HardwareModel> hardwareList)
        {
            if (inventory.Connectors != null)
            {
                Logger.GetLogger(this).Debug("Extract connectors");

                foreach (PortConnectorPoco connector in inventory.Connectors)
                {
                    var connectorResult = managerAdapter.Extract<PortConnectorPoco, PortConnectorModel>(connector);

                    if (connectorResult != null)
                    {
                        hardwareList.Add(connectorResult);
                    }
                }
            }
        }

        /// <summary>
        /// Each CardControllerPoco becomes a ControllerModel, whose grid is built by
        /// BuildControllerModelGrid.
        /// </summary>
        private void ExtractControllers(InventoryPoco inventory, IManagerAdapter managerAdapter, IModelList<HardwareModel> hardwareList)
        {
            if (inventory.Controllers != null)
            {
                Logger.GetLogger(this).Debug("Extract controllers");

                foreach (CardControllerPoco controller in inventory.Controllers)
                {
                    var controllerResult = managerAdapter.Extract<CardControllerPoco, ControllerModel>(controller);

                    if (controllerResult != null)
                    {
                        hardwareList.Add(controllerResult);
                    }
                }
            }
        }

        /// <summary>
        /// Only motherboard, disks, partitions, memories and processors are read for macOS agents.
        /// The remaining categories are gathered for other platforms only.
        /// </summary>
        private void ExtractInventory(AgentPoco agent, IManagerAdapter managerAdapter, IModelList<HardwareModel> hardwareList)
        {
            // When the agent has no inventory, nothing is added here, and the response holds at
            // most the network grid.
            if (agent.Inventory != null)
            {
                // The call order sets the order in which each model type first appears in the
                // list. GroupBy in JsonifyInventory keeps that order, so on macOS the grids come
                // out as motherboard, disks, partitions, memories and processors.
                ExtractMotherboard(agent.Inventory, managerAdapter, hardwareList);
                ExtractDisks(agent.Inventory, managerAdapter, hardwareList);
                // The partitions step reads inventory.Disks on its own, so it does not depend on
                // ExtractDisks having run first.
                ExtractPartitions(agent.Inventory, managerAdapter, hardwareList);
                ExtractMemories(agent.Inventory, managerAdapter, hardwareList);
                ExtractProcessors(agent.Inventory, managerAdapter, hardwareList);

                // For agents that are not macOS, these categories follow the five above. Network
                // rows added earlier by GetInventory come before all of them.
                if (!agent.IsMacOS)
                {
                    ExtractBios(agent.Inventory, managerAdapter, hardwareList);
                    ExtractVideos(agent.Inventory, managerAdapter, hardwareList);
                    ExtractMonitors(agent.Inventory, managerAdapter, hardwareList);
                    ExtractSounds(agent.Inventory, managerAdapter, hardwareList);
                    ExtractCdroms(agent.Inventory, managerAdapter, hardwareList);
                    ExtractConnectors(agent.Inventory, managerAdapter, hardwareList);
                    ExtractControllers(agent.Inventory, managerAdapter, hardwareList);
                }
            }
        }

        /// <summary>
        /// Get the agent inventory in a JsonResult
        /// </summary>
        [Authorize(Roles = "singleView_right"), AcceptVerbs(HttpVerbs.Get)]
        public ActionResult GetInventory()
        {
            // The agent is found with the identifier from GetCurrentAgentIdentifier, inside this
            // request's transaction.
            AgentPoco agent = daoFactory.CreateDaoAgent(Transaction).Get(GetCurrentAgentIdentifier());

            // An unknown agent id returns 404 here, as in PeripheralsInformationModule.
            if (agent == null)
            {
                return new HttpNotFoundResult();
            }

            // One list is shared by every extractor. Each extractor only appends to it, and
            // JsonifyInventory later splits it by model type.
            IModelList<HardwareModel> hardwareList = new ModelList<HardwareModel>();

            // The same adapter instance is passed to every extractor, so all categories are
            // converted the same way for this agent.
            IManagerAdapter managerAdapter = AdapterFactory.GetManagerAdapter(agent, Transaction);

            // There are no Network in Macintosh HW Inventory in this version.
            if (!agent.IsMacOS)
            {
                ExtractNetworks(agent, managerAdapter, hardwareList);
            }

            // Networks are added before the inventory categories, so for agents that are not macOS
            // the network grid is the first one in the response.
            ExtractInventory(agent, managerAdapter, hardwareList);

            // When no category produced rows, the response is an empty JSON array.
            return JsonifyInventory(agent, hardwareList);
        }

        /// <summary>
        /// Grid builders receive the agent so they can choose column visibility. The method returns
        /// one Grid per category that succeeded.
        /// </summary>
        private JsonResult JsonifyInventory(AgentPoco agent, IModelList<HardwareModel> hardwareModels)
        {
            // GetType() returns the runtime type, so a builder declared on a derived controller
            // would also be found.
            Type controllerType = GetType();
            IList<Grid> result = new List<Grid>();

            // Models are grouped by their runtime type, so each hardware category becomes one
            // grid. A subclass of a model type gets its own group and needs its own builder.
            foreach (var hardwareGroup in hardwareModels.GroupBy(x => x.GetType()))
            {
                // The key is the exact runtime type, so the builder name comes from the concrete
                // model class and not from HardwareModel.
                var modelType = hardwareGroup.Key;

                // A failure inside one category is logged and only that category is skipped, so
                // one faulty builder or serialization does not empty the whole inventory response.
                try
                {
                    // Grid builders are found by name, so each builder must be named "Build" plus
                    // the model's runtime type name (for example PartitionModel becomes
                    // BuildPartitionModelGrid). If a model class or a builder is renamed without
                    // the other, that category is logged as an error and left out of the response.
                    var methodName = $"Build{modelType.Name}Grid";
                    // GetMethod with only a name searches public methods, which is why the
                    // builders are public and marked NonAction so MVC does not expose them as
                    // actions. If two overloads share a name it throws AmbiguousMatchException,
                    // which the catch below logs before skipping that category.
                    var method = controllerType.GetMethod(methodName);

                    if (method == null)
                    {
                        Logger.GetLogger(this).Error("Inventory method " + methodName + " not found, the information can't be displayed");
                        continue;
                    }

                    // Only the count and the type of the parameters are checked. For example,
                    // BuildPartitionModelGrid has one AgentPoco parameter and takes the first
                    // branch.
                    var methodParameters = method.GetParameters();
                    Grid grid;

                    // A builder may take either no parameters or a single AgentPoco. Any other
                    // signature is logged and skipped, so a builder that needs more context has to
                    // get it through the agent.
                    if (methodParameters.Length == 1 && methodParameters[0].ParameterType == typeof(AgentPoco))
                    {
                        // Using "as" makes a builder that returns something other than a Grid
                        // yield null, which the check below logs and skips.
                        grid = method.Invoke(this, new object[] { agent }) as Grid;
                    }
                    else if (methodParameters.Length == 0)
                    {
                        grid = method.Invoke(this, null) as Grid;
                    }
                    else
                    {
                        Logger.GetLogger(this).Error("Unable to call method, parameters length don't match");
                        continue;
                    }

                    if (grid == null)
                    {
                        Logger.GetLogger(this).Error("Grid was not generated for type " + modelType.Name);
                        continue;
                    }
                    Logger.GetLogger(this).Debug("Grid has been successfully generated for type " + modelType.Name);

                    // The group is materialized once, so the row array and the Records count come
                    // from the same snapshot.
                    HardwareModel[] hardwareModelsArray = hardwareGroup.ToArray();
                    // The rows are sent as a single page. Total is worked out for five rows per
                    // page, so 12 rows give Ceiling(12 / 5) = 3, while Page always stays 1.
                    string serializedModels = JsonConvert.SerializeObject(new GridModel<HardwareModel>
                    {
                        Rows = hardwareModelsArray,
                        Records = hardwareModelsArray.Length,
                        Page = 1,
                        Total = (int)Math.Ceiling(hardwareModelsArray.Length / 5d)
                    });

                    // This debug log writes the full serialized rows of each category.
                    Logger.GetLogger(this).Debug($"Jsonify {hardwareModelsArray.Length} {modelType.Name}: {serializedModels}");

                    // The rows are stored as a pre-serialized JSON string, which matches the
                    // JsonString data type that every builder sets on its grid.
                    grid.Rows = serializedModels;

                    // Only grids that got past every check are added, in the order their types
                    // first appeared.
                    result.Add(grid);
                }
                catch (Exception ex)
                {
                    // The exception is logged with the type name, and the loop goes on to the next
                    // category.
                    Logger.GetLogger(this).Error("Unable to Jsonify model : " + modelType.Name, ex);
                }
            }

            // The grids are returned with AllowGet because this action answers GET requests, and
            // the body is encoded as UTF-8.
            return Json(result, "application/json", System.Text.Encoding.UTF8, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The hardware partial view gets no model. The grids come from GetInventory.
        /// </summary>
        [Authorize(Roles = "singleView_right"), AcceptVerbs(HttpVerbs.Get)]
        public ActionResult HardwareInformationModule()
        {
            return PartialView();
        }

        // Methods below are called dynamically : do not remove them !

        [NonAction]
        public Grid BuildProcessorModelGrid()
        {
            var grid = new Grid();

            // Build grid.

            grid.Name = Localization.Instance["Inventory_GetInfo_GridCol_Processor_Title"];
            grid.Accessor = "#listProc";
            grid.Options.ViewRecords = true;
            grid.HtmlContent = "<div id='divProcessor' class='InventoryGrid'><table id='listProc' class='scroll' cellpadding='0' cellspacing='0'></table></div>";

            grid.Options.Type = JQGridDataType.JsonString;
            grid.JsonColumnNames.Add(Localization.Instance["Inventory_GetInfo_GridCol_Processor_Type"]);
            grid.JsonColumnNames.Add(Localization.Instance["Inventory_GetInfo_GridCol_Processor_CpuSpeed"]);
            grid.JsonColumnNames.Add(Localization.Instance["Inventory_GetInfo_GridCol_Processor_Cores"]);

            grid.AddColumn("Type", "Type", align: GridAlign.Left);
            // The column is named CpuSpeed, but its header key is CpuSpeed while the third column,
            // Number, is titled with the Cores key.
            grid.AddColumn("CpuSpeed", "CpuSpeed", align: GridAlign.Right, formatter: GridFormatter.Default);
            grid.AddColumn("Number", "Number", align: GridAlign.Right);

            return grid;
        }

        /// <summary>
        /// The BIOS table is the only inventory table whose inline style sets a width of 100%.
        /// </summary>
        [NonAction]
        public Grid BuildBiosModelGrid()
        {
            var grid = new Grid
            {
                Name = Localization.Instance["Inventory_GetInfo_GridCol_Bios_Title"],
                Accessor = "#listBios",
                HtmlContent = "<div id='divBios' class='InventoryGrid'><table id='listBios' class='scroll' cellpadding='0' cellspacing='0' style='width:100%;'></table></div>",

                Options = { Type = JQGridDataType.JsonString },
                JsonColumnNames =
                {
                    Localization.Instance["Inventory_GetInfo_GridCol_Bios_Serial"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Bios_Manufacturer"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Bios_Model"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Bios_Version"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Bios_Date"]
                }
            };

            grid.AddColumn("SerialNumber", "SerialNumber", align: GridAlign.Left);
            grid.AddColumn("Manufacturer", "Manufacturer", align: GridAlign.Left);
            grid.AddColumn("Model", "Model", align: GridAlign.Left);
            grid.AddColumn("VersionBios", "VersionBios", align: GridAlign.Left);
            // The BIOS date is the only inventory column that uses the ShortDate formatter.
            grid.AddColumn("DateBios", "DateBios", align: GridAlign.Left, formatter: GridFormatter.ShortDate);

            return grid;
        }

        /// <summary>
        /// The motherboard grid has three columns. Its serial number comes last here, but first in
        /// the BIOS grid.
        /// </summary>
        [NonAction]
        public Grid BuildBaseBoardModelGrid()
        {
            var grid = new Grid
            {
                Name = Localization.Instance["Inventory_GetInfo_GridCol_BaseBoard_Title"],
                Accessor = "#listBaseBoard",
                HtmlContent = "<div id='divBaseBoard' class='InventoryGrid'><table id='listBaseBoard' class='scroll' cellpadding='0' cellspacing='0'></table></div>",

                Options = { Type = JQGridDataType.JsonString },
                JsonColumnNames =
                {
                    Localization.Instance["Inventory_GetInfo_GridCol_BaseBoard_Manufacturer"],
                    Localization.Instance["Inventory_GetInfo_GridCol_BaseBoard_Model"],
                    Localization.Instance["Inventory_GetInfo_GridCol_BaseBoard_Serial"]
                }
            };

            grid.AddColumn("Manufacturer", "Manufacturer", align: GridAlign.Left);
            grid.AddColumn("Model", "Model", align: GridAlign.Left);
            grid.AddColumn("SerialNumber", "SerialNumber", align: GridAlign.Left);

            return grid;
        }

        /// <summary>
        /// Controllers and port connectors are the only inventory grids that set Loadonce and a
        /// RowNum of 100, and that use the positional AddColumn form with a text sort type.
        /// </summary>
        [NonAction]
        public Grid BuildControllerModelGrid()
        {
            var grid = new Grid
            {
                Name = Localization.Instance["Inventory_GetInfo_GridCol_Controllers_Title"],
                Accessor = "#listControllers",
                HtmlContent = "<div id='divControllers' class='InventoryGrid'><table id='listControllers' class='scroll' cellpadding='0' cellspacing='0'></table></div>",

                Options = { Type = JQGridDataType.JsonString, Loadonce = true, RowNum = 100 },
                JsonColumnNames =
                {
                    Localization.Instance["Inventory_GetInfo_GridCol_Controllers_Manufacturer"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Controllers_Name"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Controllers_Caption"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Controllers_Description"]
                }
            };

            grid.AddColumn("Manufacturer", "Manufacturer", false, GridAlign.Left, true, GridSortType.Text);
            grid.AddColumn("Name", "Name", false, GridAlign.Left, true, GridSortType.Text);
            grid.AddColumn("Caption", "Caption", false, GridAlign.Left, true, GridSortType.Text);
            grid.AddColumn("Description", "Description", false, GridAlign.Left, true, GridSortType.Text);

            return grid;
        }

        /// <summary>
        /// The keyboard grid is reached only when a KeyboardModel is among the extracted hardware.
        /// Its function-key count uses the Default formatter, like other numeric columns.
        /// </summary>
        [NonAction]
        public Grid BuildKeyboardModelGrid()
        {
            var grid = new Grid
            {
                Name = Localization.Instance["Inventory_GetInfo_GridCol_Keyboard_Title"],
                Accessor = "#listKeyboard",
                HtmlContent = "<div id='divKeyboard' class='InventoryGrid'><table id='listKeyboard' class='scroll' cellpadding='0' cellspacing='0'></table></div>",

                Options = { Type = JQGridDataType.JsonString },
                JsonColumnNames =
                {
                    Localization.Instance["Inventory_GetInfo_GridCol_Keyboard_NbFunctionKeys"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Keyboard_Caption"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Keyboard_Description"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Keyboard_Type"]
                }
            };

            grid.AddColumn("NbFunctionKeys", "NbFunctionKeys", align: GridAlign.Left, formatter: GridFormatter.Default);
            grid.AddColumn("Caption", "Caption", align: GridAlign.Left);
            grid.AddColumn("Description", "Description", align: GridAlign.Left);
            grid.AddColumn("Type", "Type", align: GridAlign.Left);

            return grid;
        }

        /// <summary>
        /// There are five pointing-device headers and five columns, in the same order.
        /// </summary>
        [NonAction]
        public Grid BuildPointingDeviceModelGrid()
        {
            var grid = new Grid
            {
                Name = Localization.Instance["Inventory_GetInfo_GridCol_PointingDevice_Title"],
                Accessor = "#listPointingDevices",
                HtmlContent = "<div id='divPointingDevices' class='InventoryGrid'><table id='listPointingDevices' class='scroll' cellpadding='0' cellspacing='0'></table></div>",

                Options = { Type = JQGridDataType.JsonString },
                JsonColumnNames =
                {
                    Localization.Instance["Inventory_GetInfo_GridCol_PointingDevice_Caption"],
                    Localization.Instance["Inventory_GetInfo_GridCol_PointingDevice_Description"],
                    Localization.Instance["Inventory_GetInfo_GridCol_PointingDevice_Type"],
                    Localization.Instance["Inventory_GetInfo_GridCol_PointingDevice_Interface"],
                    Localization.Instance["Inventory_GetInfo_GridCol_PointingDevice_Manufacturer"]
                }
            };

            grid.AddColumn("Caption", "Caption", align: GridAlign.Left);
            grid.AddColumn("Description", "Description", align: GridAlign.Left);
            grid.AddColumn("Type", "Type", align: GridAlign.Left);
            grid.AddColumn("Interface", "Interface", align: GridAlign.Left);
            grid.AddColumn("Manufacturer", "Manufacturer", align: GridAlign.Left);

            return grid;
        }

        /// <summary>
        /// The memory Size column shows the string set by ExtractMemories, or nothing when the
        /// reported size was zero or less.
        /// </summary>
        [NonAction]
        public Grid BuildMemoryModelGrid()
        {
            var grid = new Grid
            {
                Name = Localization.Instance["Inventory_GetInfo_GridCol_Memories_Title"],
                Accessor = "#listMemories",
                HtmlContent = "<div id='divMemories' class='InventoryGrid'><table id='listMemories' class='scroll' cellpadding='0' cellspacing='0'></table></div>",

                Options = { Type = JQGridDataType.JsonString },
                JsonColumnNames =
                {
                    Localization.Instance["Inventory_GetInfo_GridCol_Memories_Manufacturer"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Memories_Product"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Memories_Description"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Memories_Size"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Memories_BankLabel"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Memories_MemoryType"]
                }
            };

            grid.AddColumn("Manufacturer", "Manufacturer", align: GridAlign.Left);
            grid.AddColumn("Product", "Product", align: GridAlign.Left);
            grid.AddColumn("Description", "Description", align: GridAlign.Left);
            grid.AddColumn("Size", "Size", align: GridAlign.Left);
            grid.AddColumn("BankLabel", "BankLabel", align: GridAlign.Left);
            grid.AddColumn("MemoryType", "MemoryType", align: GridAlign.Left);

            return grid;
        }

        /// <summary>
        /// A ModemModel group would be laid out by this builder: four headers paired with four
        /// left-aligned columns.
        /// </summary>
        [NonAction]
        public Grid BuildModemModelGrid()
        {
            var grid = new Grid
            {
                Name = Localization.Instance["Inventory_GetInfo_GridCol_Modem_Title"],
                Accessor = "#listModem",
                HtmlContent = "<div id='divModem' class='InventoryGrid'><table id='listModem' class='scroll' cellpadding='0' cellspacing='0'></table></div>",

                Options = { Type = JQGridDataType.JsonString },
                JsonColumnNames =
                {
                    Localization.Instance["Inventory_GetInfo_GridCol_Modem_Name"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Modem_Model"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Modem_Description"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Modem_Type"]
                }
            };

            grid.AddColumn("Name", "Name", align: GridAlign.Left);
            grid.AddColumn("Model", "Model", align: GridAlign.Left);
            grid.AddColumn("Description", "Description", align: GridAlign.Left);
            grid.AddColumn("Type", "Type", align: GridAlign.Left);

            return grid;
        }

        /// <summary>
        /// The monitor grid shows serial number, description, caption and monitor type, all
        /// left-aligned.
        /// </summary>
        [NonAction]
        public Grid BuildMonitorModelGrid()
        {
            var grid = new Grid
            {
                Name = Localization.Instance["Inventory_GetInfo_GridCol_Monitor_Title"],
                Accessor = "#listMonitor",
                HtmlContent = "<div id='divMonitor' class='InventoryGrid'><table id='listMonitor' class='scroll' cellpadding='0' cellspacing='0'></table></div>",

                Options = { Type = JQGridDataType.JsonString },
                JsonColumnNames =
                {
                    Localization.Instance["Inventory_GetInfo_GridCol_Monitor_SerialNumber"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Monitor_Description"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Monitor_Caption"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Monitor_MonitorType"]
                }
            };

            grid.AddColumn("SerialNumber", "SerialNumber", align: GridAlign.Left);
            grid.AddColumn("Description", "Description", align: GridAlign.Left);
            grid.AddColumn("Caption", "Caption", align: GridAlign.Left);
            grid.AddColumn("MonitorType", "MonitorType", align: GridAlign.Left);

            return grid;
        }

        /// <summary>
        /// Only AdapterName and MacAddress are visible by default. SettingId and the addressing
        /// columns are hidden but still in the layout. The visible adapter column has the
        /// Description header.
        /// </summary>
        [NonAction]
        public Grid BuildNetworkInterfaceModelGrid()
        {
            var grid = new Grid
            {
                Name = Localization.Instance["Inventory_GetInfo_GridCol_Network_Title"],
                Accessor = "#listNetwork",
                HtmlContent = "<div id='divNetwork' class='InventoryGrid'><table id='listNetwork' class='scroll' cellpadding='0' cellspacing='0'></table></div>",

                Options = { Type = JQGridDataType.JsonString },
                JsonColumnNames =
                {
                    string.Empty,
                    Localization.Instance["Inventory_GetInfo_GridCol_Network_Description"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Network_Hostname"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Network_IpAddress"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Network_Netmask"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Network_Gateway"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Network_Dns"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Network_MacAddress"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Network_Dhcp"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Network_State"]
                }
            };

            // The first header is empty because SettingId is a hidden key column. Headers and
            // columns are matched by position, so adding a column means adding its header at the
            // same index.
            grid.AddColumn("SettingId", "SettingId", hidden: true);
            grid.AddColumn("AdapterName", "AdapterName", align: GridAlign.Left);
            grid.AddColumn("Hostname", "Hostname", hidden: true, align: GridAlign.Left);
            grid.AddColumn("IpAddress", "IpAddress", hidden: true, align: GridAlign.Right);
            grid.AddColumn("Netmask", "Netmask", hidden: true, align: GridAlign.Right);
            grid.AddColumn("Gateway", "Gateway", hidden: true, align: GridAlign.Right);
            grid.AddColumn("Dns", "Dns", hidden: true, align: GridAlign.Right);
            grid.AddColumn("MacAddress", "MacAddress", align: GridAlign.Left);
            // DHCP values are shown through the yes/no boolean formatter.
            grid.AddColumn("Dhcp", "Dhcp", hidden: true, align: GridAlign.Left, formatter: GridFormatter.BooleanYesNo);
            grid.AddColumn("IpStatus", "IpStatus", hidden: true, align: GridAlign.Left);

            return grid;
        }

        /// <summary>
        /// This is the one builder that takes the agent, and JsonifyInventory passes it in because
        /// of that parameter.
        /// </summary>
        [NonAction]
        public Grid BuildPartitionModelGrid(AgentPoco agent)
        {
            var grid = new Grid
            {
                Name = Localization.Instance["Inventory_GetInfo_GridCol_Partitions_Title"],
                Accessor = "#listPartitions",
                HtmlContent = "<div id='divPartitions' class='InventoryGrid'><table id='listPartitions' class='scroll' cellpadding='0' cellspacing='0'></table></div>",

                Options = { Type = JQGridDataType.JsonString },
                JsonColumnNames =
                {
                    Localization.Instance["Inventory_GetInfo_GridCol_Partitions_DiskName"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Partitions_Letter"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Partitions_VolumeName"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Partitions_ProtectionStatus"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Partitions_FileSystem"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Partitions_Size"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Partitions_FreeSpace"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Partitions_Type"]
                }
            };

            // The protection column is hidden on non-Windows agents, or when every partition
            // reports Off. This method is only called when partitions were extracted, so
            // agent.Inventory and Partitions are non-null here.
            bool hidden = !agent.IsWindows || agent.Inventory.Partitions.All(x => x.ProtectionStatus == ProtectionStatus.Off);
            // The disk name column is shown as soon as any partition has a disk index. This
            // matches ExtractPartitions, which only fills DiskName for partitions that have an
            // index.
            bool hiddenDisk = agent.Inventory.Partitions.All(x => x.DiskIndex == null);

            // DiskName is filled only for partitions with a disk index, so this column is hidden
            // when no partition has one.
            grid.AddColumn("DiskName", "DiskName", hidden: hiddenDisk, align: GridAlign.Left);
            grid.AddColumn("Letter", "Letter", align: GridAlign.Left);
            grid.AddColumn("VolumeName", "VolumeName", align: GridAlign.Left);
            grid.AddColumn("ProtectionStatus", "ProtectionStatus", hidden: hidden, align: GridAlign.Left, formatter: GridFormatter.AllowUnkown);
            grid.AddColumn("FileSystem", "FileSystem", align: GridAlign.Right);
            // TotalSize and FreeSpace hold the strings built in ExtractPartitions. FreeSpace may
            // end with a percentage in parentheses.
            grid.AddColumn("TotalSize", "TotalSize", align: GridAlign.Right);
            grid.AddColumn("FreeSpace", "FreeSpace", align: GridAlign.Right);
            // The partition type is sent with each row but hidden.
            grid.AddColumn("Type", "Type", hidden: true, align: GridAlign.Left);

            return grid;
        }

        /// <summary>
        /// The first printer column, Name, is also the key that the peripherals list sorts printers
        /// by.
        /// </summary>
        [NonAction]
        public Grid BuildPrinterModelGrid()
        {
            var grid = new Grid
            {
                Name = Localization.Instance["Inventory_GetInfo_GridCol_Printer_Title"],
                Accessor = "#listPrinter",
                HtmlContent = "<div id='divPrinter' class='InventoryGrid'><table id='listPrinter' class='scroll' cellpadding='0' cellspacing='0'></table></div>",

                Options = { Type = JQGridDataType.JsonString },
                JsonColumnNames =
                {
                    Localization.Instance["Inventory_GetInfo_GridCol_Printer_Name"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Printer_Driver"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Printer_Port"]
                }
            };

            grid.AddColumn("Name", "Name", align: GridAlign.Left);
            grid.AddColumn("Driver", "Driver", align: GridAlign.Left);
            grid.AddColumn("Port", "Port", align: GridAlign.Left);

            return grid;
        }

        /// <summary>
        /// The sound card grid has three left-aligned columns: manufacturer, name and description.
        /// </summary>
        [NonAction]
        public Grid BuildSoundCardModelGrid()
        {
            var grid = new Grid
            {
                Name = Localization.Instance["Inventory_GetInfo_GridCol_SoundDevice_Title"],
                Accessor = "#listSoundDevice",
                HtmlContent = "<div id='divSoundDevice' class='InventoryGrid'><table id='listSoundDevice' class='scroll' cellpadding='0' cellspacing='0'></table></div>",

                Options = { Type = JQGridDataType.JsonString },
                JsonColumnNames =
                {
                    Localization.Instance["Inventory_GetInfo_GridCol_SoundDevice_Manufacturer"],
                    Localization.Instance["Inventory_GetInfo_GridCol_SoundDevice_Name"],
                    Localization.Instance["Inventory_GetInfo_GridCol_SoundDevice_Description"]
                }
            };

            grid.AddColumn("Manufacturer", "Manufacturer", align: GridAlign.Left);
            grid.AddColumn("Name", "Name", align: GridAlign.Left);
            grid.AddColumn("Description", "Description", align: GridAlign.Left);

            return grid;
        }

        /// <summary>
        /// Several disk columns set explicit widths, and each width is passed as a string.
        /// </summary>
        [NonAction]
        public Grid BuildDiskDriveModelGrid()
        {
            var grid = new Grid
            {
                Name = Localization.Instance["Inventory_GetInfo_GridCol_Disk_Title"],
                Accessor = "#listDisks",
                HtmlContent = "<div id='divDisks' class='InventoryGrid'><table id='listDisks' class='scroll' cellpadding='0' cellspacing='0'></table></div>",

                Options = { Type = JQGridDataType.JsonString },
                JsonColumnNames =
                {
                    Localization.Instance["Inventory_GetInfo_GridCol_Disk_Name"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Disk_Manufacturer"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Disk_Model"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Disk_SmartStatus"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Disk_Description"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Disk_Type"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Disk_InterfaceType"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Disk_Size"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Disk_SerialNumber"]
                }
            };

            grid.AddColumn("Name", "Name", align: GridAlign.Left);
            grid.AddColumn("Manufacturer", "Manufacturer", align: GridAlign.Left);
            grid.AddColumn("Model", "Model", align: GridAlign.Left);
            // The Status column has the SmartStatus header and uses the JsonKeys formatter. The
            // Type column uses the DiskTypeKeys formatter.
            grid.AddColumn("Status", "Status", align: GridAlign.Left, formatter: GridFormatter.JsonKeys, width: "90");
            grid.AddColumn("Description", "Description", align: GridAlign.Left, width: "90");
            grid.AddColumn("Type", "Type", align: GridAlign.Left, formatter: GridFormatter.DiskTypeKeys, width: "110");
            grid.AddColumn("InterfaceType", "InterfaceType", hidden: true, align: GridAlign.Left);
            // Size holds the string set by ExtractDisks, which is null for sizes of zero or less.
            grid.AddColumn("Size", "Size", align: GridAlign.Right, width: "50");
            grid.AddColumn("SerialNumber", "SerialNumber", align: GridAlign.Left);

            return grid;
        }

        /// <summary>
        /// Floppy drives get six columns, and the Size column uses the Default formatter.
        /// </summary>
        [NonAction]
        public Grid BuildFloppyDriveModelGrid()
        {
            var grid = new Grid
            {
                Name = Localization.Instance["Inventory_GetInfo_GridCol_Floppy_Title"],
                Accessor = "#listFloppy",
                HtmlContent = "<div id='divFloppy' class='InventoryGrid'><table id='listFloppy' class='scroll' cellpadding='0' cellspacing='0'></table></div>",

                Options = { Type = JQGridDataType.JsonString },
                JsonColumnNames =
                {
                    Localization.Instance["Inventory_GetInfo_GridCol_Floppy_Manufacturer"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Floppy_Caption"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Floppy_Description"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Floppy_Name"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Floppy_MediaType"],
                    Localization.Instance["Inventory_GetInfo_GridCol_Floppy_Size"]
                }
            };

            grid.AddColumn("Manufacturer", "Manufacturer", align: GridAlign.Left);
            grid.AddColumn("Caption", "Caption", align: GridAlign.Left);
            grid.AddColumn("Description", "Description", align: GridAlign.Left);
            grid.AddColumn("Name", "Name", align: GridAlign.Left);
            grid.AddColumn("MediaType", "MediaType", align: GridAlign.Left);
            grid.AddColumn("Size", "Size", align: GridAlign.Right, formatter: GridFormatter.Default);

            return grid;
        }

        /// <summary>
        /// The CD-ROM grid has four left-aligned columns, and the builder's name uses the exact
        /// casing of CDROMDriveModel.
        /// </summary>
        [NonAction]
        public Grid BuildCDROMDriveModelGrid()
        {
            var grid = new Grid
            {
                Name = Localization.Instance["Inventory_GetInfo_GridCol_CdRom_Title"],
                Accessor = "#listCdRom",
                HtmlContent = "<div id='divCdRom' class='InventoryGrid'><table id='listCdRom' class='scroll' cellpadding='0' cellspacing='0'></table></div>",

                Options = { Type = JQGridDataType.JsonString },
                JsonColumnNames =
                {
                    Localization.Instance["Inventory_GetInfo_GridCol_CdRom_Manufacturer"],
                    Localization.Instance["Inventory_GetInfo_GridCol_CdRom_Caption"],
                    Localization.Instance["Inventory_GetInfo_GridCol_CdRom_Description"],
                    Localization.Instance["Inventory_GetInfo_GridCol_CdRom_Name"]
                }
            };

            grid.AddColumn("Manufacturer", "Manufacturer", align: GridAlign.Left);
            grid.AddColumn("Caption", "Caption", align: GridAlign.Left);
            grid.AddColumn("Description", "Description", align: GridAlign.Left);
            grid.AddColumn("Name", "Name", align: GridAlign.Left);

            return grid;
        }

        /// <summary>
        /// The tape drive grid ends with a left-aligned Id column, after a Size column that uses
        /// the Default formatter.
        /// </summary>
        [NonAction]
        public Grid BuildTapeDriveModelGrid()
        {
            var grid = new Grid
            {
                Name = Localization.Instance["Inventory_GetInfo_GridCol_TapeDrive_Title"],
                Accessor = "#listTapeDrive",
                HtmlContent = "<div id='divTapeDrive' class='InventoryGrid'><table id='listTapeDrive' class='scroll' cellpadding='0' cellspacing='0'></table></div>",

                Options = { Type = JQGridDataType.JsonString },
                JsonColumnNames =
                {
                    Localization.Instance["Inventory_GetInfo_GridCol_TapeDrive_Manufacturer"],
                    Localization.Instance["Inventory_GetInfo_GridCol_TapeDrive_Caption"],
                    Localization.Instance["Inventory_GetInfo_GridCol_TapeDrive_Description"],
                    Localization.Instance["Inventory_GetInfo_GridCol_TapeDrive_Name"],
                    Localization.Instance["Inventory_GetInfo_GridCol_TapeDrive_MediaType"],
                    Localization.Instance["Inventory_GetInfo_GridCol_TapeDrive_Size"],
                    Localization.Instance["Inventory_GetInfo_GridCol_TapeDrive_Id"]
                }
            };

            grid.AddColumn("Manufacturer", "Manufacturer", align: GridAlign.Left);
            grid.AddColumn("Caption", "Caption", align: GridAlign.Left);
            grid.AddColumn("Description", "Description", align: GridAlign.Left);
            grid.AddColumn("Name", "Name", align: GridAlign.Left);
            grid.AddColumn("MediaType", "MediaType", align: GridAlign.Left);
            grid.AddColumn("Size", "Size", align: GridAlign.Right, formatter: GridFormatter.Default);
            grid.AddColumn("Id", "Id", align: GridAlign.Left);

            return grid;
        }

        /// <summary>
        /// The Memory column shows the string that ExtractVideos set, which is empty when the card
        /// reported no memory.
        /// </summary>
        [NonAction]
        public Grid BuildVideoCardModelGrid()
        {
            var grid = new Grid
            {
                Name = Localization.Instance["Inventory_GetInfo_GridCol_VideoCard_Title"],
                Accessor = "#listVideoCard",
                HtmlContent = "<div id='divVideoCard' class='InventoryGrid'><table id='listVideoCard' class='scroll' cellpadding='0' cellspacing='0'></table></div>",

                Options = { Type = JQGridDataType.JsonString },
                JsonColumnNames =
                {
                    Localization.Instance["Inventory_GetInfo_GridCol_VideoCard_Manufacturer"],
                    Localization.Instance["Inventory_GetInfo_GridCol_VideoCard_Name"],
                    Localization.Instance["Inventory_GetInfo_GridCol_VideoCard_Chipset"],
                    Localization.Instance["Inventory_GetInfo_GridCol_VideoCard_Description"],
                    Localization.Instance["Inventory_GetInfo_GridCol_VideoCard_Memory"],
                    Localization.Instance["Inventory_GetInfo_GridCol_VideoCard_Resolution"]
                }
            };

            grid.AddColumn("Manufacturer", "Manufacturer", align: GridAlign.Left);
            grid.AddColumn("Name", "Name", align: GridAlign.Left);
            grid.AddColumn("Chipset", "Chipset", align: GridAlign.Left);
            grid.AddColumn("Description", "Description", align: GridAlign.Left);
            grid.AddColumn("Memory", "Memory", align: GridAlign.Right);
            grid.AddColumn("Resolution", "Resolution", align: GridAlign.Right);

            return grid;
        }

        /// <summary>
        /// The wrapper div id, divPortConnectors, differs from the table id. Accessor uses the
        /// table id.
        /// </summary>
        [NonAction]
        public Grid BuildPortConnectorModelGrid()
        {
            var grid = new Grid
            {
                Name = Localization.Instance["Inventory_GetInfo_GridCol_PortConnector_Title"],
                Accessor = "#listPortConnector",
                HtmlContent = "<div id='divPortConnectors' class='InventoryGrid'><table id='listPortConnector' class='scroll' cellpadding='0' cellspacing='0'></table></div>",

                Options = { Type = JQGridDataType.JsonString, Loadonce = true, RowNum = 100 },
                JsonColumnNames =
                {
                    Localization.Instance["Inventory_GetInfo_GridCol_PortConnector_Type"],
                    Localization.Instance["Inventory_GetInfo_GridCol_PortConnector_Interface"]
                }
            };

            grid.AddColumn("Type", "Type", false, GridAlign.Left, true, GridSortType.Text);
            grid.AddColumn("Interface", "Interface", false, GridAlign.Left, true, GridSortType.Text);

            return grid;
        }

        #endregion

        /// <summary>
        /// This partial view receives no model either.
        /// </summary>
        [Authorize(Roles = "singleView_right"), AcceptVerbs(HttpVerbs.Get)]
        public ActionResult AgentInformationModule()
        {
            return PartialView();
        }

        /// <summary>
        /// Builds only the layout of the plugin grid. The rows are fetched by the client from
        /// Options.Url. The included and excluded variants differ in accessor, URL and the trailing
        /// columns.
        /// </summary>
        [Authorize(Roles = "singleView_right"), AcceptVerbs(HttpVerbs.Get)]
        public JsonResult CreatePluginTable(bool agentIncluded)
        {
            // Unlike the inventory grids, this one uses the Json data type with Loadonce off, so
            // the client requests rows from Options.Url instead of getting them inline.
            var grid = new Grid
            {
                AltCssClass = "AltRowClassManager",
                Options = new GridOptions
                {
                    Type = JQGridDataType.Json,
                    Loadonce = false,
                    Sortable = true,
                    Autowidth = false
                }
            };

            // The default page size of 25 is the first entry of RowList.
            grid.Options.RowNum = 25;
            grid.Options.MultiSelect = false;
            grid.RowList = new[] { 25, 50, 75 };
            grid.Options.ViewRecords = true;
            // The initial sort key, Title, is one of the columns added below.
            grid.Options.SortName = "Title";
            grid.Options.SortOrder = JQGridSortOrder.Asc;

            // Six headers are added here, but only five columns are added before the branch. The
            // sixth header, Description, pairs with the Description column that each branch adds.
            // With the agent included there are 7 headers and 7 columns, and without it there are
            // 6 and 6.
            grid.JsonColumnNames.Add(Localization.Instance["Plugin_ID"]);
            grid.JsonColumnNames.Add(Localization.Instance["Plugin_Name"]);
            grid.JsonColumnNames.Add(Localization.Instance["Plugin_Publisher"]);
            grid.JsonColumnNames.Add(Localization.Instance["Plugin_Copyright"]);
            grid.JsonColumnNames.Add(Localization.Instance["Plugin_Version"]);
            grid.JsonColumnNames.Add(Localization.Instance["Plugin_Description"]);

            grid.AddColumn("Id", "Id", hidden: true);
            grid.AddColumn("Title", "Title", false, GridAlign.Left, true, GridSortType.Text, width: "150");
            grid.AddColumn("Publisher", "Publisher", false, GridAlign.Left, false, GridSortType.Text, width: "120");
            grid.AddColumn("Copyright", "Copyright", false, GridAlign.Center, false, GridSortType.Text, width: "150");
            grid.AddColumn("Version", "Version", false, GridAlign.Center, false, GridSortType.Text, width: "110");

            if (agentIncluded)
            {
                // The accessor and the URL together decide which table is filled and which plugin
                // set it shows.
                grid.Accessor = "#listPlugins";
                grid.Options.Url = "/Plugins/GetPluginsFromAgentIncluded";

                // The state header is added only in this branch, so the header count keeps
                // matching the extra PluginState column.
                grid.JsonColumnNames.Add(Localization.Instance["Plugin_State"]);

                grid.AddColumn("Description", "Description", false, GridAlign.Left, false, GridSortType.Text, width: "300");
                // The plugin state is rendered by a dedicated formatter, centered, 80 wide.
                grid.AddColumn("PluginState", "PluginState", false, GridAlign.Center, false, GridSortType.Text, formatter: GridFormatter.FormatterPluginstate, width: "80");
            }
            else
            {
                grid.Accessor = "#listPluginsNotAgent";
                grid.Options.Url = "/Plugins/GetPluginsFromAgentExcluded";

                // Without the state column, the description column is made wider so the table
                // fills the same width.
                grid.AddColumn("Description", "Description", false, GridAlign.Left, false, GridSortType.Text, width: "385");
            }


            return Json(grid, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// This builds the layout for the monitoring rules table in the same way: the client pages
        /// rows from Options.Url, 25 per page, first sorted by Name.
        /// </summary>
        [Authorize(Roles = "singleView_right"), AcceptVerbs(HttpVerbs.Get)]
        public JsonResult CreateMonitoringTable(bool agentIncluded)
        {
            var grid = new Grid
            {
                AltCssClass = "AltRowClassManager",
                Options = new GridOptions
                {
                    Type = JQGridDataType.Json,
                    Loadonce = false,
                    Sortable = true,
                    Autowidth = false
                }
            };

            grid.Options.RowNum = 25;
            grid.Options.MultiSelect = false;
            grid.RowList = new[] { 25, 50, 75 };
            grid.Options.ViewRecords = true;
            grid.Options.SortName = "Name";
            grid.Options.SortOrder = JQGridSortOrder.Asc;

            // Seven headers are added here, but only six columns before the branch. The seventh
            // header, for rule details, sits over the AlertType column that each branch adds. With
            // the agent included there are 8 headers and 8 columns, and without it there are 7 and
            // 7.
            grid.JsonColumnNames.Add(Localization.Instance["MonitoringRules_id"]);
            // This header is a literal rather than a localized string, and it sits over a hidden
            // column.
            grid.JsonColumnNames.Add("Guid");
            grid.JsonColumnNames.Add(Localization.Instance["MonitoringRules_name"]);
            grid.JsonColumnNames.Add(Localization.Instance["MonitoringRules_enable"]);
            grid.JsonColumnNames.Add(Localization.Instance["MonitoringRules_date_created"]);
            grid.JsonColumnNames.Add(Localization.Instance["Monitoring_rule_edit_severity"]);
            grid.JsonColumnNames.Add(Localization.Instance["MonitoringRules_ruleDetails"]);

            grid.AddColumn("Id", "Id", hidden: true);
            grid.AddColumn("Guid", "Guid", true, GridAlign.Center, true, GridSortType.Text);
            grid.AddColumn("Name", "Name", false, GridAlign.Left, true, GridSortType.Text, width: "100");
            // Enable, DateStart and Severity each use a formatter of their own: boolean-enabled,
            // date and rule severity.
            grid.AddColumn("Enable", "Enable", false, GridAlign.Center, false, GridSortType.Text, formatter: GridFormatter.BooleanEnabled, width: "35");
            grid.AddColumn("DateStart", "DateStart", false, GridAlign.Center, false, GridSortType.Text, formatter: GridFormatter.Date, width: "60");
            grid.AddColumn("Severity", "Severity", false, GridAlign.Center, false, GridSortType.Text, formatter: GridFormatter.RuleSeverity, width: "25");
            
            // Only the included variant gets the incident column and its header. The header list
            // must stay in step with the columns, because the headers are matched to columns by
            // position.
            if (agentIncluded)
            {
                grid.Accessor = "#listRules";
                // The accessor and URL are those of the table for rules on this agent.
                grid.Options.Url = "/Library/GetMonitoringRulesForSingleView";

                grid.JsonColumnNames.Add(Localization.Instance["AgentIsInIncident_Yes_Title"]);
                
                grid.AddColumn("AlertType", "AlertType", false, GridAlign.Center, false, GridSortType.Text, width: "50");
                // The incident flag uses the yes/no boolean formatter.
                grid.AddColumn("IsInIncident", "IsInIncident", false, GridAlign.Left, false, GridSortType.Text, formatter: GridFormatter.BooleanYesNo, width: "50");

                // The layout is also placed in ViewData, even though this action returns JSON and
                // renders no view.
                ViewData["rules"] = Json(grid).Data;                
            }
            else
            {
                // For rules that are not on the agent, the AlertType column is 105 wide instead of
                // 50, because there is no incident column.
                grid.Accessor = "#listRulesNotAgent";
                grid.Options.Url = "/Library/GetMonitoringRulesForSingleViewNotOnAgent";

                grid.AddColumn("AlertType", "AlertType", false, GridAlign.Center, false, GridSortType.Text, width: "105");

                // Json(grid).Data is the grid object itself, so this entry and the returned JSON
                // describe the same instance.
                ViewData["rulesNotAgent"] = Json(grid).Data;
            }           

            return Json(grid, JsonRequestBehavior.AllowGet);
        }

        #region GenerateInventory

        /// <summary>
        /// The GET form starts from a new, empty command. Either of the two view roles may open it.
        /// </summary>
        [Authorize(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Get)]
        public ActionResult GenerateInventoryModule()
        {
            return PartialView(new GenerateInventoryCommand());
        }

        /// <summary>
        /// Posting requires a valid anti-forgery token and either view role.
        /// </summary>
        [Authorize(Roles = "multiView_right,singleView_right"), AcceptVerbs(HttpVerbs.Post), ValidateAntiForgeryToken]
        public ActionResult GenerateInventoryModule(GenerateInventoryCommand command)
        {
            // Whatever configuration and inventory flags were posted are overwritten, so the agent
            // is always told to redo both.
            command.Model = new GenerateInventoryModel
            {
                DoConfiguration = true,
                DoInventory = true
            };

            // The inventory command is queued first, and then the plugin create command.
            AddCommand(command, true, false);

            // The plugin command is queued after the inventory command, with the Create type.
            AddPluginCommand(AttachPluginCommandType.Create);

            // The view is re-rendered with the same command, whose Model now holds the flags set
            // above.
            return PartialView(command);
        }

        #endregion
    }
}
