/*
 * Converts stored records (the Poco types) into manager domain models and writes some monitoring
 * models back into records. Each ExtractModel overload takes a record and a ref result, creates
 * the result when it is null, copies fields and returns a bool for success. The inventory overload
 * builds on the others: for each sub-record it calls the inherited Extract and casts the result,
 * and it uses the generic ExtractModelList helper for collections. Hardware-backed items share
 * manufacturer, model and serial copying through ExtractHardware. Monitoring rules are built from
 * their record, nested condition triggers and an optional task template, and LoadEntity copies
 * rules and triggers back into records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Command;
using Miletia.Common.Commands;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.Card;
using Miletia.Manager.Common.Domain.Inventory.Device;
using Miletia.Manager.Common.Domain.Inventory.Drive;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Inventory;
using Miletia.Manager.Common.Utils;
using FileBase = Miletia.Manager.Common.File.FileBase;
using OperatingSystem = Miletia.Manager.Common.Inventory.OperatingSystem;

namespace Miletia.Dao.Adapter.Manager
{
    /// <summary>
    /// Extends the 1.3.0 adapter. Every conversion is protected virtual, so a subclass can replace
    /// a single mapping and keep the rest.
    /// </summary>
    public class ManagerAdapter_1_4_0 : ManagerAdapter_1_3_0
    {
        #region constructor

        /// <summary>
        /// Chains to the transaction constructor with a null transaction, so MinVersion and Parser
        /// are set the same way on both paths.
        /// </summary>
        public ManagerAdapter_1_4_0() : this(null)
        {
        }

        public ManagerAdapter_1_4_0(DaoTransaction transaction)
            : base(transaction)
        {
            // The base constructor runs first, so any MinVersion it set is overwritten here with
            // 1.4.0.
            MinVersion = new Version(1, 4, 0);
            // The parser is built around this adapter instance, not around a base-class one.
            Parser = new WrapParserV1(this);
        }

        #endregion

        #region Inventory

        /// <summary>
        /// Fills a whole inventory model from one inventory record. Failures are collected with
        /// &amp;= rather than returned early, so every section is still attempted and the result
        /// can be partly filled when false comes back. If the record is null, nothing is created
        /// and result stays as the caller passed it.
        /// </summary>
        protected virtual bool ExtractModel(InventoryPoco poco, ref Inventory result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                // A result passed in by the caller is reused. Each list property below is still
                // replaced by a new list, because every local list starts out null.
                if (result == null)
                {
                    result = new Inventory();
                }

                // If poco.ApplicationsInstalled is null, ExtractModelList returns false and leaves
                // the local null, so the property is set to null. The other list sections behave
                // the same way.
                var applicationsInstalled = default(List<ApplicationInstalled>);
                r &= ExtractModelList(poco.ApplicationsInstalled, ref applicationsInstalled);
                result.ApplicationsInstalled = applicationsInstalled;

                var applicationsRunning = default(List<ApplicationRunning>);
                r &= ExtractModelList(poco.ApplicationsRunning, ref applicationsRunning);
                result.ApplicationsRunning = applicationsRunning;

                // For single sub-objects a null from Extract is the only failure signal. The cast
                // throws InvalidCastException if Extract returns an object of another type.
                result.Bios = (Bios) Extract(poco.Bios);
                if (result.Bios == null)
                {
                    r = false;
                }

                var cdroms = default(List<DriveCdrom>);
                r &= ExtractModelList(poco.Cdroms, ref cdroms);
                result.Cdroms = cdroms;

                result.Computer = (Computer) Extract(poco.Computer);
                if (result.Computer == null)
                {
                    r = false;
                }

                var connectors = default(List<PortConnector>);
                r &= ExtractModelList(poco.Connectors, ref connectors);
                result.Connectors = connectors;

                var controllers = default(List<CardController>);
                r &= ExtractModelList(poco.Controllers, ref controllers);
                result.Controllers = controllers;

                var disks = default(List<DriveDisk>);
                r &= ExtractModelList(poco.Disks, ref disks);
                result.Disks = disks;

                var keyboards = default(List<DeviceKeyboard>);
                r &= ExtractModelList(poco.Keyboards, ref keyboards);
                result.Keyboards = keyboards;

                var memories = default(List<CardMemory>);
                r &= ExtractModelList(poco.Memories, ref memories);
                result.Memories = memories;

                var monitors = default(List<DeviceMonitor>);
                r &= ExtractModelList(poco.Monitors, ref monitors);
                result.Monitors = monitors;

                result.MotherBoard = (Motherboard) Extract(poco.MotherBoard);
                if (result.MotherBoard == null)
                {
                    r = false;
                }

                result.OperatingSystem = (OperatingSystem) Extract(poco.OperatingSystem);
                if (result.OperatingSystem == null)
                {
                    r = false;
                }

                var partitions = default(List<DrivePartition>);
                r &= ExtractModelList(poco.Partitions, ref partitions);
                result.Partitions = partitions;

                var pointings = default(List<DevicePointing>);
                r &= ExtractModelList(poco.Pointings, ref pointings);
                result.Pointings = pointings;

                var printers = default(List<DevicePrinter>);
                r &= ExtractModelList(poco.Printers, ref printers);
                result.Printers = printers;

                var processors = default(List<Processor>);
                r &= ExtractModelList(poco.Processors, ref processors);
                result.Processors = processors;

                var qfes = default(List<Qfe>);
                r &= ExtractModelList(poco.Qfes, ref qfes);
                result.Qfes = qfes;

                var services = default(List<Service>);
                r &= ExtractModelList(poco.Services, ref services);
                result.Services = services;

                var sounds = default(List<CardSound>);
                r &= ExtractModelList(poco.Sounds, ref sounds);
                result.Sounds = sounds;

                var videos = default(List<CardVideo>);
                r &= ExtractModelList(poco.Videos, ref videos);
                result.Videos = videos;
            }

            return r;
        }

        /// <summary>
        /// Converts each record in pocos through the inherited Extract, casts it to U and appends
        /// it to results. Existing entries in a caller-supplied list are kept, not cleared. A null
        /// input list returns false and leaves results untouched, possibly null. An empty input
        /// list yields an empty list and true.
        /// </summary>
        protected virtual bool ExtractModelList<T, U>(IList<T> pocos, ref List<U> results)
            where T : IEntity
        {
            var r = true;

            if (pocos != null)
            {
                {
                    if (results == null)
                    {
                        results = new List<U>();
                    }

                    // AddRange enumerates the lazy Select at once, so every record is converted
                    // here. A null produced by Extract is added as a null entry, not skipped.
                    results.AddRange(pocos.Select(poco => (U) Extract(poco)));
                }
            }
            else
            {
                r = false;
            }

            // This check covers the whole list, including entries that were already there before
            // the call. Example: three records where the second extracts to null give a list of
            // three with one null, and the method returns false. On an empty list TrueForAll
            // returns true.
            if (results != null && !results.TrueForAll(x => x != null))
            {
                r = false;
            }

            return r;
        }

        /// <summary>
        /// Copies the three fields that all hardware models share. It returns false and changes
        /// nothing when either argument is null. The per-type overloads below ignore its return
        /// value.
        /// </summary>
        protected virtual bool ExtractHardware(HardwareEntity poco, Hardware result)
        {
            var r = false;
            if (result != null && poco != null)
            {
                result.Manufacturer = poco.Manufacturer;
                result.Model = poco.Model;
                result.Serial = poco.Serial;
                r = true;
            }

            return r;
        }

        /// <summary>
        /// A null record returns false with result unchanged; otherwise the four application fields
        /// are copied onto a new or reused result.
        /// </summary>
        protected virtual bool ExtractModel(ApplicationInstalledPoco poco, ref ApplicationInstalled result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ApplicationInstalled();
                }

                result.Name = poco.Name;
                result.Publisher = poco.Publisher;
                result.Version = poco.Version;
                result.InstallDate = poco.InstallDate;
            }

            return r;
        }

        /// <summary>
        /// Copies no fields. For a non-null record it only makes sure result exists, so a reused
        /// result keeps its earlier values.
        /// </summary>
        protected virtual bool ExtractModel(ApplicationRunningPoco poco, ref ApplicationRunning result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else if (result == null)
            {
                result = new ApplicationRunning();
            }

            return r;
        }

        /// <summary>
        /// Copies the BIOS-specific fields first and then the shared hardware fields. A null record
        /// returns false and leaves result unchanged.
        /// </summary>
        protected virtual bool ExtractModel(BiosPoco poco, ref Bios result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new Bios();
                }

                result.AssetTag = poco.AssetTag;
                result.Date = poco.Date;
                result.Type = poco.Type;
                result.Version = poco.Version;

                ExtractHardware(poco, result);
            }

            return r;
        }

        /// <summary>
        /// Maps an optical drive record: its own descriptive and size fields plus the shared
        /// hardware fields.
        /// </summary>
        protected virtual bool ExtractModel(DriveCdromPoco poco, ref DriveCdrom result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new DriveCdrom();
                }

                result.Caption = poco.Caption;
                result.Description = poco.Description;
                result.MediaType = poco.MediaType;
                result.RevisionLevel = poco.RevisionLevel;
                result.Size = poco.Size;

                ExtractHardware(poco, result);
            }

            return r;
        }

        /// <summary>
        /// A computer carries only the shared hardware fields, so ExtractHardware is the whole
        /// mapping.
        /// </summary>
        protected virtual bool ExtractModel(ComputerPoco poco, ref Computer result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new Computer();
                }

                ExtractHardware(poco, result);
            }

            return r;
        }

        /// <summary>
        /// Copies interface and type, then the shared hardware fields.
        /// </summary>
        protected virtual bool ExtractModel(PortConnectorPoco poco, ref PortConnector result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new PortConnector();
                }

                result.Interface = poco.Interface;
                result.Type = poco.Type;

                ExtractHardware(poco, result);
            }

            return r;
        }

        /// <summary>
        /// Copies caption, description, hardware version and type, then the shared hardware fields.
        /// </summary>
        protected virtual bool ExtractModel(CardControllerPoco poco, ref CardController result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new CardController();
                }

                result.Caption = poco.Caption;
                result.Description = poco.Description;
                result.HardwareVersion = poco.HardwareVersion;
                result.Type = poco.Type;
                ExtractHardware(poco, result);
            }

            return r;
        }

        /// <summary>
        /// Copies disk name, description, size and free space as they are, with no unit conversion,
        /// then the shared hardware fields.
        /// </summary>
        protected virtual bool ExtractModel(DriveDiskPoco poco, ref DriveDisk result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new DriveDisk();
                }

                result.Description = poco.Description;
                result.Free = poco.Free;
                result.Name = poco.Name;
                result.Size = poco.Size;

                ExtractHardware(poco, result);
            }

            return r;
        }

        /// <summary>
        /// Copies keyboard fields, including the function-key count, then the shared hardware
        /// fields.
        /// </summary>
        protected virtual bool ExtractModel(DeviceKeyboardPoco poco, ref DeviceKeyboard result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new DeviceKeyboard();
                }

                result.Caption = poco.Caption;
                result.Description = poco.Description;
                result.NbFunctionKeys = poco.NbFunctionKeys;
                result.Type = poco.Type;

                ExtractHardware(poco, result);
            }

            return r;
        }

        /// <summary>
        /// Copies the memory module fields, including slot number and speed, then the shared
        /// hardware fields.
        /// </summary>
        protected virtual bool ExtractModel(CardMemoryPoco poco, ref CardMemory result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new CardMemory();
                }

                result.BankLabel = poco.BankLabel;
                result.Info = poco.Info;
                result.Size = poco.Size;
                result.SlotNumber = poco.SlotNumber;
                result.Speed = poco.Speed;
                result.Type = poco.Type;

                ExtractHardware(poco, result);
            }

            return r;
        }

        /// <summary>
        /// Copies monitor fields, Libelle among them, then the shared hardware fields.
        /// </summary>
        protected virtual bool ExtractModel(DeviceMonitorPoco poco, ref DeviceMonitor result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new DeviceMonitor();
                }

                result.BuildDate = poco.BuildDate;
                result.Caption = poco.Caption;
                result.Description = poco.Description;
                result.Libelle = poco.Libelle;
                result.MonitorType = poco.MonitorType;

                ExtractHardware(poco, result);
            }

            return r;
        }

        /// <summary>
        /// Like Computer, a motherboard carries only the shared hardware fields.
        /// </summary>
        protected virtual bool ExtractModel(MotherboardPoco poco, ref Motherboard result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new Motherboard();
                }

                ExtractHardware(poco, result);
            }

            return r;
        }

        /// <summary>
        /// The operating system does not call ExtractHardware, so only its three own fields are
        /// set.
        /// </summary>
        protected virtual bool ExtractModel(OperatingSystemPoco poco, ref OperatingSystem result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new OperatingSystem();
                }

                result.OsAndSp = poco.OsAndSp;
                result.OsName = poco.OsName;
                result.ProductId = poco.ProductId;
            }

            return r;
        }

        /// <summary>
        /// Copies file system, letter, sizes and type, then the shared hardware fields.
        /// </summary>
        protected virtual bool ExtractModel(DrivePartitionPoco poco, ref DrivePartition result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new DrivePartition();
                }

                result.FileSystem = poco.FileSystem;
                result.Free = poco.Free;
                result.Letter = poco.Letter;
                result.Size = poco.Size;
                result.Type = poco.Type;

                ExtractHardware(poco, result);
            }

            return r;
        }

        /// <summary>
        /// Copies pointing-device fields, then the shared hardware fields.
        /// </summary>
        protected virtual bool ExtractModel(DevicePointingPoco poco, ref DevicePointing result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new DevicePointing();
                }

                result.Caption = poco.Caption;
                result.Description = poco.Description;
                result.Interface = poco.Interface;
                result.Type = poco.Type;

                ExtractHardware(poco, result);
            }

            return r;
        }

        /// <summary>
        /// Only driver and port are printer-specific; the shared hardware fields follow.
        /// </summary>
        protected virtual bool ExtractModel(DevicePrinterPoco poco, ref DevicePrinter result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new DevicePrinter();
                }

                result.Driver = poco.Driver;
                result.Port = poco.Port;

                ExtractHardware(poco, result);
            }

            return r;
        }

        /// <summary>
        /// Copies architecture, core count and frequency, then the shared hardware fields.
        /// </summary>
        protected virtual bool ExtractModel(ProcessorPoco poco, ref Processor result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new Processor();
                }

                result.Architecture = poco.Architecture;
                result.Cores = poco.Cores;
                result.Frequency = poco.Frequency;

                ExtractHardware(poco, result);
            }

            return r;
        }

        /// <summary>
        /// Hotfix entries are not hardware, so only their four own fields are copied.
        /// </summary>
        protected virtual bool ExtractModel(QfePoco poco, ref Qfe result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new Qfe();
                }

                result.Description = poco.Description;
                result.HotFixId = poco.HotFixId;
                result.InstalledBy = poco.InstalledBy;
                result.InstalledOn = poco.InstalledOn;
            }

            return r;
        }

        /// <summary>
        /// Copies the service fields, including start mode and running state. It does not call
        /// ExtractHardware.
        /// </summary>
        protected virtual bool ExtractModel(ServicePoco poco, ref Service result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new Service();
                }

                result.Description = poco.Description;
                result.Name = poco.Name;
                result.Path = poco.Path;
                result.StartMode = poco.StartMode;
                result.Started = poco.Started;
                result.TechnicalName = poco.TechnicalName;
            }

            return r;
        }

        /// <summary>
        /// Copies description and state, then the shared hardware fields.
        /// </summary>
        protected virtual bool ExtractModel(CardSoundPoco poco, ref CardSound result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new CardSound();
                }

                result.Description = poco.Description;
                result.State = poco.State;

                ExtractHardware(poco, result);
            }

            return r;
        }

        /// <summary>
        /// Copies chipset, memory quantity and resolution, then the shared hardware fields.
        /// </summary>
        protected virtual bool ExtractModel(CardVideoPoco poco, ref CardVideo result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new CardVideo();
                }

                result.Chipset = poco.Chipset;
                result.MemoryQuantity = poco.MemoryQuantity;
                result.Resolution = poco.Resolution;

                ExtractHardware(poco, result);
            }

            return r;
        }

        #endregion

        #region FileUpload

        /// <summary>
        /// Maps an uploaded-file record. The result is true whenever the record is non-null,
        /// whatever happens in command extraction.
        /// </summary>
        protected virtual bool ExtractModel(FileBasePoco poco, ref FileBase result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new FileBase();
                }

                result.Available = poco.Available;
                result.Checksum = poco.Checksum;

                // Commands always get a new list. If poco.Commands is null, the local stays null
                // and result.Commands becomes null.
                var commands = default(List<Command>);
                ExtractModelList(poco.Commands, ref commands);
                result.Commands = commands;

                result.DateCreated = poco.DateCreated;
                result.Description = poco.Description;
                result.Filename = poco.Filename;
                result.Guid = poco.Guid;
                result.Size = poco.Size;
                result.Type = poco.Type;
            }

            return r;
        }

        #endregion

        #region Agent

        /// <summary>
        /// Copies no fields. For a non-null agent record it only creates result when the caller
        /// passed null.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco agentPoco, ref FileTransferConfigurationModel result)
        {
            bool r = true;

            if (agentPoco == null)
                r = false;
            else if (result == null)
                result = new FileTransferConfigurationModel();

            return r;
        }

        /// <summary>
        /// Only checks its arguments: it logs which of the two is null and returns false, and
        /// otherwise returns true without changing either object.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, FileTransferConfigurationModel fileTransferConfigurationDto)
        {
            bool r = true;

            if (fileTransferConfigurationDto == null || agentPoco == null)
            {
                _logger.Error("agentPoco is null ? : {0},fileTransferConfigurationDto is null ? : {1}",
                              agentPoco == null, fileTransferConfigurationDto == null);
                r = false;
            }
            return r;
        }

        #endregion

        #region Monitoring

        /// <summary>
        /// Builds one MonitorRule for each assigned-rule record and appends it to result, so a
        /// caller-supplied list keeps its existing rules.
        /// </summary>
        protected virtual bool ExtractModel(IList<MonitoringRuleAssignedPoco> poco, ref ModelList<MonitorRule> result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ModelList<MonitorRule>();
                }

                foreach (var monitoringRuleAssignedPoco in poco)
                {
                    // A new rule is added even when extraction fails. Example: with two records
                    // where the second is null, two rules are added, the second left at its
                    // defaults, and the method returns false.
                    var monitorRule = new MonitorRule();
                    r &= ExtractModel(monitoringRuleAssignedPoco, ref monitorRule);
                    result.Add(monitorRule);
                }
            }

            return r;
        }

        /// <summary>
        /// An assigned-rule record is a wrapper, and the real data comes from its MonitoringRule.
        /// </summary>
        protected virtual bool ExtractModel(MonitoringRuleAssignedPoco poco, ref MonitorRule result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new MonitorRule();
                }

                // Plain assignment, so the outcome depends only on the inner rule. A null inner
                // rule returns false and leaves the rule created above without data.
                r = ExtractModel(poco.MonitoringRule, ref result);
            }
            return r;
        }

        /// <summary>
        /// Converts plain rule records into the list held by result, or into a new ModelList when
        /// result is null.
        /// </summary>
        protected virtual bool ExtractModel(IList<MonitoringRulePoco> poco, ref IModelList<MonitorRule> result)
        {
            var r = true;

            if (poco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ModelList<MonitorRule>();
                }

                // The ExtractModelList helper needs a List<MonitorRule>. This cast throws
                // InvalidCastException if result refers to an IModelList implementation that is
                // not such a list.
                var monitorRules = (List<MonitorRule>)result;
                ExtractModelList(poco, ref monitorRules);
            }

            return r;
        }

        /// <summary>
        /// Copies the scalar rule fields under their model names: Enabled becomes Enable and
        /// FrequencyValue becomes CheckFrequency. It then adds triggers and the task only when the
        /// record has them.
        /// </summary>
        protected virtual bool ExtractModel(MonitoringRulePoco monitoringRulePoco, ref MonitorRule result)
        {
            var r = true;

            if (monitoringRulePoco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new MonitorRule();
                }

                result.Name = monitoringRulePoco.Name;
                result.Enable = monitoringRulePoco.Enabled;
                result.Guid = monitoringRulePoco.Guid;
                result.CheckFrequency = monitoringRulePoco.FrequencyValue;
                result.FrequencyUnit = monitoringRulePoco.FrequencyUnit;
                result.Md5Hash = monitoringRulePoco.Md5Hash;
                result.TypeAlert = monitoringRulePoco.TypeAlert;

                // When triggers are absent, ConditionTriggers on a reused result keeps its earlier
                // value and r stays true.
                if (null != monitoringRulePoco.ConditionTriggers)
                {
                    IList<ConditionTrigger> conditionTriggers = null;
                    // r is reassigned here, so the triggers alone decide the method's result.
                    r = ExtractModel(monitoringRulePoco.ConditionTriggers, ref conditionTriggers);
                    result.ConditionTriggers = conditionTriggers;
                }

                if (null != monitoringRulePoco.Template)
                {
                    // The template is first turned into a task record, then converted through an
                    // adapter obtained for the same transaction.
                    TaskPoco taskPoco = ManagerCommon.GetTaskFromTemplate(monitoringRulePoco.Template);
                    result.Task = AdapterFactory.GetManagerAdapter(Transaction).Extract<Task>(taskPoco);
                }
            }
            return r;
        }

        /// <summary>
        /// Copies six scalar fields from the model back into the record. TypeAlert, condition
        /// triggers and the task are not written. When either argument is null it logs which one
        /// and returns false, leaving both unchanged.
        /// </summary>
        protected virtual bool LoadEntity(MonitoringRulePoco monitoringRulePoco, MonitorRule monitorRuleDto)
        {
            bool r = true;

            if (monitorRuleDto != null && monitoringRulePoco != null)
            {
                monitoringRulePoco.Name = monitorRuleDto.Name;
                monitoringRulePoco.Enabled = monitorRuleDto.Enable;
                monitoringRulePoco.Guid = monitorRuleDto.Guid;
                monitoringRulePoco.FrequencyValue = monitorRuleDto.CheckFrequency;
                monitoringRulePoco.FrequencyUnit = monitorRuleDto.FrequencyUnit;
                monitoringRulePoco.Md5Hash = monitorRuleDto.Md5Hash;
            }
            else
            {
                _logger.Error("monitoringRulePoco is null ? : {0},monitorRuleDto is null ? : {1}", monitoringRulePoco == null, monitorRuleDto == null);
                r = false;
            }
            return r;
        }

        /// <summary>
        /// Copies trigger fields, renaming each: Operator becomes OperatorTrigger, Params becomes
        /// ParamsTrigger, and so on. A null record returns false and leaves result unchanged.
        /// </summary>
        protected virtual bool ExtractModel(ConditionTriggerPoco conditionTriggerPoco, ref ConditionTrigger result)
        {
            var r = true;

            if (conditionTriggerPoco == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ConditionTrigger();
                }

                result.Guid = conditionTriggerPoco.Guid;
                result.OperatorTrigger = conditionTriggerPoco.Operator;
                result.ParamsTrigger = conditionTriggerPoco.Params;
                result.PropertyTrigger = conditionTriggerPoco.Property;
                result.ValueTrigger = conditionTriggerPoco.Value;
                result.InvertTrigger = conditionTriggerPoco.Invert;
            }
            return r;
        }

        /// <summary>
        /// Reverse of the trigger extraction above. When either argument is null it logs and
        /// returns false without writing anything.
        /// </summary>
        protected virtual bool LoadEntity(ConditionTriggerPoco conditionTriggerPoco, ConditionTrigger conditionTrigger)
        {
            bool r = true;

            if (conditionTrigger != null && conditionTriggerPoco != null)
            {
                conditionTriggerPoco.Guid = conditionTrigger.Guid;
                conditionTriggerPoco.Operator = conditionTrigger.OperatorTrigger;
                conditionTriggerPoco.Params = conditionTrigger.ParamsTrigger;
                conditionTriggerPoco.Property = conditionTrigger.PropertyTrigger;
                // The record stores the value as text, so it is written with ToString. On the way
                // out, ExtractModel reads it back without conversion.
                conditionTriggerPoco.Value = conditionTrigger.ValueTrigger == null ? null : conditionTrigger.ValueTrigger.ToString();
                // Invert is copied without change in both directions.
                conditionTriggerPoco.Invert = conditionTrigger.InvertTrigger;
            }
            else
            {
                _logger.Error("monitoringRulePoco is null ? : {0},monitorRuleDto is null ? : {1}", conditionTriggerPoco == null, conditionTrigger == null);
                r = false;
            }
            return r;
        }

        /// <summary>
        /// Converts each trigger record into a ConditionTrigger and appends it to result. When
        /// result is null, a new list is created with capacity for all the records.
        /// </summary>
        protected virtual bool ExtractModel(IList<ConditionTriggerPoco> pocos, ref IList<ConditionTrigger> result)
        {
            var r = true;

            if (pocos == null)
            {
                r = false;
            }
            else
            {
                if (result == null)
                {
                    result = new List<ConditionTrigger>(pocos.Count);
                }

                foreach (var conditionTriggerPoco in pocos)
                {
                    // A new trigger is added even when its record is null. Example: for records
                    // [A, null] the list holds A's copy and a default trigger, and the method
                    // returns false.
                    var conditionTrigger = new ConditionTrigger();
                    r &= ExtractModel(conditionTriggerPoco, ref conditionTrigger);
                    result.Add(conditionTrigger);
                }
            }

            return r;
        }

        #endregion
    }
}
