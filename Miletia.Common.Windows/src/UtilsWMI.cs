/*
 * Gathers inventory and status data about the local Windows machine, mostly through WMI queries,
 * with the registry, the .NET network stack, a performance counter and a few Win32 calls covering
 * what WMI does not provide. Most hardware readers share one pattern: a static field caches the
 * result, the first call builds it from a WMI query (often through the GetWmiObject overload that
 * flattens every value to a string), and ForceRefresh nulls those fields so the next call queries
 * again. GetSystemInformations combines several readers into one model, and GetInstalledSoftware
 * merges several registry sources and the Store list into one dictionary keyed by display name.
 * Private extension helpers (TryGetPropertyValue, SingleOrDefault) wrap property reads and
 * single-row queries, so most failures become false or null with a logged warning rather than
 * exceptions. The caches are plain static fields, read and written without any locking.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Models.Monitor;
using Miletia.Common.NativeModels;
using Miletia.Common.Utils;
using Miletia.Common.Windows.Models;
using Miletia.Common.Windows.RegistryUtils;
using Miletia.Adapter.Windows.Inventory.WMI.Enum;
using MemoryType = Miletia.Common.Models.Inventory.MemoryType;

namespace Miletia.Common.Windows
{
    /// <summary>
    /// UtilsWMI - Static class for handle Windows Management Instrumentation
    /// </summary>
    public static class UtilsWMI
    {
        /// <summary>
        /// Built from the machine name when the type is initialised, so a machine named PC1 gives
        /// \\PC1\root. The named scopes below are all derived from it by appending a namespace
        /// path.
        /// </summary>
        private static readonly string Root = @"\\" + Environment.MachineName + @"\root";
        /// <summary>
        /// The namespace that holds the Win32_* classes queried throughout, for example
        /// \\PC1\root\cimv2 on a machine named PC1.
        /// </summary>
        private static readonly string DefaultScope = Root + @"\cimv2";

        /// <summary>
        /// WMI scope path for WMI objects such as MSAcpi_ThermalZoneTemperature.
        /// </summary>
        private static readonly string WmiScope = Root + @"\WMI";

        /// <summary>
        /// Namespace for Win32_Tpm, used only by GetTpmVersion.
        /// </summary>
        private static readonly string TpmDataNamespace = DefaultScope + @"\security\microsofttpm";

        /// <summary>
        /// Namespace for Win32_EncryptableVolume. GetInfoPartition probes it with CheckNamespace
        /// before any BitLocker query is sent through SetBitLockerInfo.
        /// </summary>
        private static readonly string BitLockerDataNamespace = DefaultScope + @"\Security\MicrosoftVolumeEncryption";
        /// <summary>
        /// Namespace for MSFT_PhysicalDisk and its reliability counters, used only by
        /// TryGetDisksTemperatures.
        /// </summary>
        private static readonly string StorageDataNamespace = Root + @"\Microsoft\Windows\Storage";

        /// <summary>
        /// Logger scoped to this class. Several methods call Logger.GetLogger() at each use
        /// instead, so both loggers appear in the output.
        /// </summary>
        private static readonly ILogger _logger = Logger.GetLogger(typeof(UtilsWMI));

        #region Computer Elements

        /// <summary>
        /// Reads one property as a trimmed string for callers that only need text. An exception
        /// from the indexer, such as for a name the class lacks, is logged as a warning and also
        /// gives null, so callers only ever need a null check.
        /// </summary>
        private static string GetPropertyValue(ManagementObject managementObject, string property)
        {
            string value = null;
            try
            {
                // A non-string property value gives null, not an exception.
                value = (managementObject[property] as string)?.Trim();
            }
            catch (Exception ex)
            {
                Logger.GetLogger().Warn("Unable to retrieve the value of property: " + property, ex);
            }

            return value;
        }

        /// <summary>
        /// Get all values of WMI object
        /// </summary>
        /// <param name="namespace"></param>
        /// <param name="class"></param>
        /// <param name="properties"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> GetWmiObject(string @namespace, string @class,
            params string[] properties)
        {
            // Each row maps a property name to the raw boxed WMI value, unlike the string overload
            // further down, which flattens every value with Convert.ToString.
            var toReturn = new List<Dictionary<string, object>>();

            // When no properties are given, the SelectQuery selects all properties.
            var scope = new ManagementScope(@namespace);
            // Each requested name is copied into the StringCollection that SelectQuery expects. An
            // empty params array leaves the collection empty.
            var selectedProperties = new StringCollection();
            foreach (string prop in properties)
            {
                selectedProperties.Add(prop);
            }

            var query =
                new SelectQuery
                {
                    ClassName = @class,
                    SelectedProperties = selectedProperties
                };
            // Connection or query errors raised by Get itself happen outside the per-row try
            // below, so they propagate to the caller instead of being swallowed.
            var searcher = new ManagementObjectSearcher(scope, query);

            // A row that fails while its properties are being copied is dropped silently. The
            // other rows are still returned.
            foreach (var managementObject in searcher.Get())
            {
                try
                {
                    var row = new Dictionary<string, object>();

                    // Keys keep WMI's own property names. Add throws on a repeated key, and that
                    // row would then be dropped by the empty catch.
                    foreach (PropertyData prop in managementObject.Properties)
                        if (prop != null)
                        {
                            row.Add(prop.Name, managementObject[prop.Name]);
                        }

                    toReturn.Add(row);
                }
                catch
                {
                }
            }

            return toReturn;
        }

        /// <summary>
        /// Get the Computer name and operating system
        /// </summary>
        /// <returns></returns>
        public static Computer GetComputerInformation()
        {
            // Returned even when both queries fail, so callers always get a non-null Computer
            // whose unread fields stay null.
            var settings = new Computer();

            try
            {
                var scope = new ManagementScope(DefaultScope);

                // Both queries reuse this one scope, and each WQL string selects every column of
                // its class.
                ObjectQuery query = new SelectQuery("SELECT * FROM Win32_ComputerSystem");
                var searcher = new ManagementObjectSearcher(scope, query);
                var collection = searcher.Get();

                // The properties are read only when exactly one instance is returned. Otherwise
                // Manufacturer and Model stay null.
                if (collection.Count == 1)
                {
                    // The enumerator is advanced once by hand because ManagementObjectCollection
                    // has no indexer.
                    var enumerator = collection.GetEnumerator();

                    if (enumerator.MoveNext())
                    {
                        var managementObject = (ManagementObject) enumerator.Current;
                        settings.Manufacturer = GetPropertyValue(managementObject, "Manufacturer");
                        settings.Model = GetPropertyValue(managementObject, "Model");
                    }
                }


                query = new SelectQuery("SELECT * FROM Win32_OperatingSystem");
                var osSearcher = new ManagementObjectSearcher(scope, query);
                var osCollection = osSearcher.Get();
                // The properties are read only when exactly one instance is returned. Otherwise
                // OperatingSystem stays null.
                if (osCollection.Count == 1)
                {
                    var enumerator = osCollection.GetEnumerator();
                    if (enumerator.MoveNext())
                    {
                        var managementObject = (ManagementObject) enumerator.Current;
                        // The raw Caption goes through UtilsRegistry.GetOperatingSystemName, and
                        // the value it returns becomes OperatingSystem.
                        settings.OperatingSystem = UtilsRegistry.GetOperatingSystemName(
                            GetPropertyValue(managementObject, "Caption"));
                    }
                }
            }
            catch (Exception exc)
            {
                // A failure in the second query keeps the Manufacturer and Model that the first
                // query already set.
                Logger.GetLogger().Warn("Unable to retrieve the computer information !", exc);
            }

            return settings;
        }

        /// <summary>
        /// Get the serial number of the motherboard
        /// </summary>
        /// <returns></returns>
        public static string GetMotherboardSerialNumber()
        {
            // Null unless Win32_BaseBoard returns exactly one instance with a string SerialNumber.
            // With several boards, no serial is returned at all.
            string serialNumber = null;
            try
            {
                var scope = new ManagementScope(DefaultScope);

                ObjectQuery query = new SelectQuery("SELECT * FROM Win32_BaseBoard");
                var searcher = new ManagementObjectSearcher(scope, query);
                var collection = searcher.Get();

                if (collection.Count == 1)
                {
                    var enumerator = collection.GetEnumerator();

                    if (enumerator.MoveNext())
                    {
                        serialNumber = GetPropertyValue((ManagementObject) enumerator.Current, "SerialNumber");
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.GetLogger().Warn("Unable to retrieve the Motherboard serial number !", exc);
            }

            return serialNumber;
        }

        /// <summary>
        /// Get the serial number of the Bios
        /// </summary>
        /// <returns></returns>
        public static string GetBiosSerialNumber()
        {
            // Same rule as the motherboard read: exactly one Win32_BIOS instance with a string
            // SerialNumber, otherwise null.
            string serialNumber = null;
            try
            {
                var scope = new ManagementScope(DefaultScope);

                ObjectQuery query = new SelectQuery("SELECT * FROM Win32_BIOS");
                var searcher = new ManagementObjectSearcher(scope, query);
                var collection = searcher.Get();

                if (collection.Count == 1)
                {
                    var enumerator = collection.GetEnumerator();

                    if (enumerator.MoveNext())
                    {
                        serialNumber = GetPropertyValue((ManagementObject) enumerator.Current, "SerialNumber");
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.GetLogger().Warn("Unable to retrieve the Bios serial number !", exc);
            }

            return serialNumber;
        }

        /// <summary>
        /// Get the TPM version.
        /// </summary>
        /// <returns></returns>
        public static string GetTpmVersion()
        {
            // Null is returned when there is not exactly one TPM instance, when SpecVersion is
            // missing or blank, or when no part of it parses as a version.
            try
            {
                var scope = new ManagementScope(TpmDataNamespace);

                ObjectQuery query = new SelectQuery("SELECT * FROM Win32_Tpm");
                var searcher = new ManagementObjectSearcher(scope, query);

                // The SingleOrDefault extension below turns zero or several instances into null,
                // and any query error into null as well.
                var managementObject = searcher.SingleOrDefault();
                if (managementObject == null
                    || !managementObject.TryGetPropertyValue("SpecVersion", out string specVersion)
                    || string.IsNullOrWhiteSpace(specVersion))
                {
                    return null;
                }

                // SpecVersion can list several versions separated by commas, and the highest one
                // that parses is returned. If none parse, Max yields null and ToString throws,
                // which the catch below turns into a null result.
                return specVersion.Split(',')
                    .Select(x =>
                    {
                        // For example, SpecVersion "2.0,0,1.59" splits into "2.0", "0" and "1.59".
                        // "0" fails because a Version needs at least two parts, and Max then picks
                        // 2.0 over 1.59, so "2.0" is returned.
                        System.Version version;

                        if (!Version.TryParse(x, out version))
                        {
                            // Unparseable parts become null here, and the Where that follows drops
                            // them before Max compares the rest.
                            return null;
                        }

                        return version;
                    })
                    .Where(x => x != null)
                    .Max()
                    .ToString();
            }
            catch (Exception exc)
            {
                Logger.GetLogger().Warn("Unable to retrieve the TPM version!", exc);
            }

            return null;
        }

        /// <summary>
        /// Get the disk drives informations (Model, SerialNumber).
        /// </summary>
        /// <returns></returns>
        public static DiskDrive[] GetDiskDrivesInformation()
        {
            // Stays null when the query or the processing of any drive throws, so null means
            // failure, while an empty array means the query ran and found no matching disk.
            Agent.DiskDrive[] diskDrives = null;
            try
            {
                var scope = new ManagementScope(DefaultScope);
                // The WQL filter on MediaType keeps only fixed disks, so removable and external
                // media never reach the loop.
                ObjectQuery query = new SelectQuery("SELECT * FROM Win32_DiskDrive WHERE MediaType = \"Fixed hard disk media\"");
                var searcher = new ManagementObjectSearcher(scope, query);
                var collection = searcher.Get();

                IList<Agent.DiskDrive> collectionDriveInfos = new List<Agent.DiskDrive>();
                foreach (var item in collection)
                {
                    // GetPropertyValue returns null for a missing PNPDeviceID. Regex.IsMatch then
                    // throws, and the outer catch turns this into a null result for the whole
                    // method.
                    var moDiskDrive = (ManagementObject)item;
                    // Virtual disks are reported only when they hold the running system drive.
                    // Every other virtual disk is skipped.
                    if (Regex.IsMatch(GetPropertyValue(moDiskDrive, "PNPDeviceID"), @"&PROD_VIRTUAL_DISK\\"))
                    {
                        // This walks the disk's partitions and logical disks, which costs two more
                        // levels of WMI queries for each virtual disk found.
                        var isValid = IsDiskDriveContainsSystemDrive(scope, moDiskDrive);
                        if (!isValid)
                        {
                            continue;
                        }

                        Logger.GetLogger().Info("The current running Operating System is stored in virtual disk");
                    }
                    // Only Model and SerialNumber are copied, and either may be null when the
                    // property is absent or not a string.
                    var diskInfo = new Agent.DiskDrive
                    {
                        Model = GetPropertyValue(moDiskDrive, "Model"),
                        SerialNumber = GetPropertyValue(moDiskDrive, "SerialNumber"),
                    };
                    collectionDriveInfos.Add(diskInfo);
                }

                diskDrives = collectionDriveInfos.ToArray();
            }
            catch (Exception exc)
            {
                Logger.GetLogger().Warn("Unable to retrieve the Disk drives information !", exc);
            }
            return diskDrives;
        }

        /// <summary>
        /// Cache behind OperatingSystemDrive. It is shared by IsDiskDriveContainsSystemDrive and by
        /// the SystemPartition check in GetInfoPartition.
        /// </summary>
        private static string _operatingSystemDrive;

        /// <summary>
        /// Returns the SystemDrive of the primary operating system, for example "C:", or null when
        /// it cannot be read.
        /// </summary>
        private static string OperatingSystemDrive
        {
            get
            {
                // Only a non-blank drive is cached. A failed lookup is not remembered, so it is
                // queried again on the next call. ForceRefresh does not clear this cache.
                if (!string.IsNullOrWhiteSpace(_operatingSystemDrive))
                {
                    return _operatingSystemDrive;
                }

                var scope = new ManagementScope(DefaultScope);

                // The condition limits the query to the primary operating system instance, and
                // only SystemDrive is selected.
                var query = new SelectQuery(
                    "Win32_OperatingSystem",
                    "Primary = \"True\"",
                    new[]
                    {
                        "SystemDrive"
                    });

                var searcher = new ManagementObjectSearcher(scope, query);

                // Zero or several primary instances give null here, which leaves the cache empty
                // for the next call.
                var managementObject = searcher.SingleOrDefault();
                if (managementObject != null
                    && managementObject.TryGetPropertyValue("SystemDrive", out string systemDrive)
                    && !string.IsNullOrWhiteSpace(systemDrive))
                {
                    _operatingSystemDrive =
                        systemDrive;
                }

                if (!string.IsNullOrWhiteSpace(_operatingSystemDrive))
                {
                    return _operatingSystemDrive;
                }

                return null;
            }
        }

        /// <summary>
        /// This walks from the disk to its partitions and then to their logical disks. It is true
        /// when one logical disk's DeviceID equals the system drive, for example "C:".
        /// </summary>
        private static bool IsDiskDriveContainsSystemDrive(ManagementScope scope, ManagementObject moDiskDrive)
        {
            // The system drive is read first, so a missing value returns false before any
            // association query runs.
            var systemDrive = OperatingSystemDrive;

            if (systemDrive == null)
            {
                return false;
            }

            // Following Win32_DiskDriveToDiskPartition from the disk's path yields the partitions
            // on that disk.
            var queryRelated = new RelatedObjectQuery
            {
                RelationshipClass = "Win32_DiskDriveToDiskPartition",
                SourceObject = moDiskDrive.Path.Path
            };
            var searcherRelated = new ManagementObjectSearcher(scope, queryRelated);
            foreach (var itemLogical in searcherRelated.Get())
            {
                var moLogicalDrive = itemLogical as ManagementObject;

                if (moLogicalDrive != null)
                {
                    // Second hop: following Win32_LogicalDiskToPartition from a partition yields
                    // the logical disks, that is the drive letters, mounted on it.
                    var queryLogical = new RelatedObjectQuery
                    {
                        RelationshipClass = "Win32_LogicalDiskToPartition",
                        SourceObject = moLogicalDrive.Path.Path
                    };
                    var searcherRelatedLogical = new ManagementObjectSearcher(scope, queryLogical);
                    foreach (var itemPhysical in searcherRelatedLogical.Get())
                    {
                        var soPhysicalDrive = itemPhysical as ManagementObject;

                        // A Win32_LogicalDisk DeviceID has the same "C:" form as SystemDrive. The
                        // == comparison is ordinal and case-sensitive, so "c:" would not match
                        // "C:".
                        if (soPhysicalDrive != null
                            && soPhysicalDrive.TryGetPropertyValue("DeviceID", out string deviceId)
                            && !string.IsNullOrWhiteSpace(deviceId)
                            && deviceId == systemDrive)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Execute WMI Query
        /// </summary>
        /// <param name="wmiClassName"></param>
        /// <returns></returns>
        public static List<Dictionary<string, string>> GetWmiObject(string wmiClassName)
        {
            Logger.GetLogger().Debug("GetWmiObject =>" + wmiClassName);

            var rows = new List<Dictionary<string, string>>();

            // A ManagementException while the rows are enumerated makes this return null instead
            // of a partial list. Callers check for null.
            var scope = new ManagementScope(@"\root\cimv2");
            // The class name is placed into the WQL text exactly as given, so callers pass a bare
            // class name such as "Win32_BaseBoard".
            var query = new ObjectQuery($"select * from {wmiClassName}");
            var searcher = new ManagementObjectSearcher(scope, query);
            // Get runs outside the try, so an error raised by Get itself propagates to the caller.
            // Only errors during enumeration become a null result.
            var collection = searcher.Get();

            try
            {
                foreach (ManagementObject proc in collection)
                {
                    var props = new Dictionary<string, string>();

                    foreach (PropertyData prop in proc.Properties)
                        if (prop != null)
                        {
                            // Every value is flattened with Convert.ToString, and a null becomes
                            // an empty string.
                            props.Add(prop.Name, Convert.ToString(proc[prop.Name]));
                        }

                    rows.Add(props);
                }
            }
            catch (ManagementException e)
            {
                Logger.GetLogger().Error("An error occurs while working with WMI object for class " + wmiClassName, e);
                rows = null;
            }

            Logger.GetLogger().Debug("Return GetWmiObject => " + wmiClassName);
            return rows;
        }

        #region HardWare Information

        /// <summary>
        /// Cache for GetSystemInformations. Null means it was never built, the last build failed,
        /// or ForceRefresh cleared it.
        /// </summary>
        private static SystemInformationsModel _systemInformations;

        /// <summary>
        /// Per-reader caches for the single-model hardware methods below, all reset by
        /// ForceRefresh.
        /// </summary>
        private static ComputerSystemInformationsModel _computerSystem;
        private static DiskDriveInformationsModel _diskDrive;
        private static ProcessorModel _processor;
        private static OperatingSystemInformationsModel _operatingSystem;

        /// <summary>
        /// Get system informations.
        /// </summary>
        /// <returns></returns>
        public static SystemInformationsModel GetSystemInformations()
        {
            Logger.GetLogger().Debug("GetSystemInformations()");
            // The result is cached. If building it fails, it stays null, so the next call tries
            // again. ForceRefresh clears it.
            if (_systemInformations == null)
            {
                try
                {
                    // The readers run in the order listed in the initialiser. Readers that catch
                    // their own errors still yield a model, but an exception escaping any call
                    // leaves the cache null.
                    _systemInformations = new SystemInformationsModel
                    {
                        Processor = GetProcessor(),
                        Network = GetNetworkInterface(),
                        ComputerSystem = GetComputerSystemInformation(),
                        ApplicationsModels = GetInstalledSoftware(),
                        OperatingSystem = GetOperatingSystem(),
                        Services = GetServices()
                    };
                }
                catch (Exception e)
                {
                    Logger.GetLogger().Error(e);
                }
            }

            Logger.GetLogger().Debug("return GetSystemInformations()");
            return _systemInformations;
        }

        /// <summary>
        /// Force to get new hardware informations.
        /// </summary>
        public static void ForceRefresh()
        {
            // Every cache is cleared except the system-drive cache.
            _baseBoard = null;
            _biosInfo = null;
            _biosModel = null;
            _cdRomInfo = null;
            _computerSystem = null;
            _diskDrive = null;
            _floppyInfo = null;
            _infoMemory = null;
            _infoPartition = null;
            _infoProcessor = null;
            _infoStorage = null;
            _installedSoftware = null;
            _keyboard = null;
            _modems = null;
            _monitors = null;
            _motherBoardInfo = null;
            _operatingSystem = null;
            _pointingDevices = null;
            _portConnectors = null;
            _printers = null;
            _processor = null;
            _soundDevices = null;
            _systemControllers = null;
            _systemInformations = null;
            _tapeDriveInfo = null;
            _videoCard = null;
        }

        /// <summary>
        /// Description: Get Computer System Information
        /// </summary>
        /// <returns></returns>
        private static ComputerSystemInformationsModel GetComputerSystemInformation()
        {
            // The model is assigned before it is filled, so if a step fails, the partly filled
            // object is cached.
            if (_computerSystem == null)
            {
                try
                {
                    // GetComputerInformation always returns an object, so the member reads below
                    // need only null-conditional access on the strings.
                    _computerSystem = new ComputerSystemInformationsModel();

                    var computerInfo = GetComputerInformation();
                    _computerSystem.ManufacturerOnly = computerInfo.Manufacturer?.Trim();
                    // For example, Manufacturer "Maker" with a null Model gives ProductName "Maker
                    // - ", because a null inside an interpolation becomes empty text.
                    _computerSystem.ProductName = $"{computerInfo.Manufacturer?.Trim()} - {computerInfo.Model?.Trim()}";

                    var formFactorMemorySize = UtilsApi.GetPhysicallyInstalledSystemMemory();
                    if (formFactorMemorySize > 0)
                    {
                        // The value is multiplied by 1024 before being stored. For example,
                        // 16777216 becomes 17179869184. If the value is zero or negative,
                        // TotalPhysicalMemory keeps its default.
                        _computerSystem.TotalPhysicalMemory = formFactorMemorySize * 1024;
                    }

                    // The string overload is used, so SerialNumber arrives already flattened. A
                    // null list means enumerating Win32_SystemEnclosure failed, and the serial is
                    // then left unset.
                    List<Dictionary<string, string>> result = GetWmiObject("Win32_SystemEnclosure");
                    if (result != null && result.Count > 0)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            if (row.ContainsKey("SerialNumber"))
                            {
                                // With several enclosures, the last row's serial number is kept.
                                _computerSystem.SerialNumber = row["SerialNumber"]?.Trim();
                            }
                        }
                    }

                    // GetTpmVersion catches its own errors, so a machine without a readable TPM
                    // just leaves TpmVersion null.
                    _computerSystem.TpmVersion = GetTpmVersion();
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error(err);
                }
            }

            return _computerSystem;
        }

        /// <summary>
        /// Description: Get Disk Drive Information
        /// </summary>
        /// <returns></returns>
        public static DiskDriveInformationsModel GetDiskDrive()
        {
            // Cached until ForceRefresh. The WMI fields describe a single disk, while the size
            // totals below cover every fixed volume on the machine.
            if (_diskDrive == null)
            {
                try
                {
                    // The model is assigned before it is filled, so a failure later in the block
                    // caches a partly filled model until ForceRefresh.
                    _diskDrive = new DiskDriveInformationsModel();

                    // No MediaType filter is applied here, so removable disks also take part in
                    // the last-row-wins loop below.
                    var result = GetWmiObject("Win32_DiskDrive");

                    if (result != null)
                    {
                        // With several disks, each field ends up holding the value from the last
                        // row that has it.
                        foreach (var row in result)
                        {
                            if (row.ContainsKey("Model"))
                            {
                                _diskDrive.Model = row["Model"];
                            }

                            if (row.ContainsKey("Manufacturer"))
                            {
                                _diskDrive.Manufacturer = row["Manufacturer"];
                            }

                            if (row.ContainsKey("Signature"))
                            {
                                _diskDrive.Signature = row["Signature"];
                            }

                            if (row.ContainsKey("TotalHeads"))
                            {
                                _diskDrive.TotalHeads = row["TotalHeads"];
                            }

                            if (row.ContainsKey("Status"))
                            {
                                _diskDrive.Status = row["Status"];
                            }
                        }
                    }

                    long freeSize = 0;
                    long diskSize = 0;

                    // DriveInfo lists volumes, not physical disks, so a disk with several fixed
                    // partitions contributes each of them to the totals.
                    var drives = DriveInfo.GetDrives();
                    foreach (var drive in drives)
                    {
                        // Only fixed drives are counted. The totals are in bytes, summed over all
                        // fixed volumes.
                        if (drive.DriveType == DriveType.Fixed)
                        {
                            // AvailableFreeSpace takes per-user disk quotas into account, so it
                            // can be lower than the volume's total free space.
                            freeSize += drive.AvailableFreeSpace;
                            diskSize += drive.TotalSize;
                        }
                    }

                    // Both totals are stored as decimal byte counts. For example, two fixed
                    // volumes of 500000000000 bytes each give DiskSize "1000000000000".
                    _diskDrive.DiskSize = diskSize.ToString();
                    _diskDrive.DiskFree = freeSize.ToString();
                }
                catch (Exception err)

                {
                    Logger.GetLogger().Error(err);
                }
            }

            return _diskDrive;
        }

        /// <summary>
        /// Get Processor Informations.
        /// </summary>
        /// <returns></returns>
        public static ProcessorModel GetProcessor()
        {
            if (_processor == null)
            {
                try
                {
                    // Created before the query, so a failed query caches an empty model until
                    // ForceRefresh clears it.
                    _processor = new ProcessorModel();
                    var result = GetWmiObject("Win32_Processor");
                    if (result != null && result.Count > 0)
                    {
                        // Only the first processor instance is read.
                        var processorInfo = result[0];
                        // Only keys present in the flattened row are copied. A key that is present
                        // but had a null value copies an empty string.
                        if (processorInfo.ContainsKey("Name"))
                        {
                            // Type and Name are both filled from the same Name column.
                            _processor.Type = processorInfo["Name"];
                        }

                        if (processorInfo.ContainsKey("MaxClockSpeed"))
                        {
                            // MaxClockSpeed is kept as the flattened number text, with no unit
                            // added.
                            _processor.CpuSpeed = processorInfo["MaxClockSpeed"];
                        }

                        if (processorInfo.ContainsKey("ProcessorId"))
                        {
                            _processor.Id = processorInfo["ProcessorId"];
                        }

                        if (processorInfo.ContainsKey("Name"))
                        {
                            _processor.Name = processorInfo["Name"];
                        }

                        if (processorInfo.ContainsKey("Manufacturer"))
                        {
                            _processor.Manufacturer = processorInfo["Manufacturer"];
                        }

                        if (processorInfo.ContainsKey("Architecture"))
                        {
                            // The whole row is passed in, and the helper reads the Architecture
                            // key again itself.
                            _processor.Architecture = GetProcessorArchitecture(processorInfo);
                        }

                        if (processorInfo.ContainsKey("NumberOfCores"))
                        {
                            // Number holds the core count of the first processor instance only,
                            // not a total across sockets.
                            _processor.Number = processorInfo["NumberOfCores"];
                        }
                    }
                }
                catch (Exception error)
                {
                    Logger.GetLogger().Error(error);
                }
            }

            return _processor;
        }

        /// <summary>
        /// Throws KeyNotFoundException when the row has no Architecture key. GetProcessor only
        /// calls it after checking ContainsKey.
        /// </summary>
        private static string GetProcessorArchitecture(Dictionary<string, string> wmiObject)
        {
            var architecture = string.Empty;

            // These are the Win32_Processor Architecture codes. Any code not listed gives an empty
            // string.
            switch (wmiObject["Architecture"])
            {
                case "0":
                    architecture = "x86";
                    break;
                case "1":
                    architecture = "MIPS";
                    break;
                case "2":
                    architecture = "Alpha";
                    break;
                case "3":
                    architecture = "PowerPC";
                    break;
                case "5":
                    architecture = "ARM";
                    break;
                case "6":
                    architecture = "Itanium-based systems";
                    break;
                case "9":
                    architecture = "x64";
                    break;
            }

            return architecture;
        }

        /// <summary>
        /// Get Operating System Information
        /// </summary>
        /// <returns></returns>
        public static OperatingSystemInformationsModel GetOperatingSystem(bool getTrueName = true)
        {
            // The cache is refilled while OsName is still null, so it is also refilled after a
            // call with getTrueName false when no Name was available.
            if ((_operatingSystem == null) || (_operatingSystem.OsName == null))
            {
                try
                {
                    // Assigned before the query, so if WMI fails the empty model is cached. Its
                    // OsName is still null, though, so the next call tries again.
                    _operatingSystem = new OperatingSystemInformationsModel();

                    var result = GetWmiObject("Win32_OperatingSystem");
                    if (result != null && result.Count > 0)
                    {
                        // Only the first Win32_OperatingSystem row is read.
                        var operatingSystemInformation = result[0];

                        if (operatingSystemInformation.ContainsKey("SerialNumber"))
                        {
                            _operatingSystem.ProductId = operatingSystemInformation["SerialNumber"];
                        }

                        if (operatingSystemInformation.ContainsKey("BuildNumber"))
                        {
                            _operatingSystem.BuildNumber = operatingSystemInformation["BuildNumber"];
                        }

                        if (operatingSystemInformation.ContainsKey("Caption"))
                        {
                            // For example, Caption "Windows 7 Pro" with ServicePackMajorVersion
                            // "1" gives OsAndSp "Windows 7 Pro - Service Pack 1". A value of "0",
                            // or one that does not parse, keeps the bare caption.
                            var osAndSp = operatingSystemInformation["Caption"];

                            int servicePackMajorVersion;
                            if (operatingSystemInformation.ContainsKey("ServicePackMajorVersion")
                                && int.TryParse(
                                    operatingSystemInformation["ServicePackMajorVersion"],
                                    out servicePackMajorVersion)
                                && servicePackMajorVersion > 0)
                            {
                                _operatingSystem.OsAndSp = $"{osAndSp} - Service Pack {servicePackMajorVersion}";
                            }
                            else
                            {
                                _operatingSystem.OsAndSp = osAndSp;
                            }

                            if (getTrueName)
                            {
                                // The registry-based name is computed from the caption without the
                                // service-pack suffix that OsAndSp may carry.
                                _operatingSystem.OsName = UtilsRegistry.GetOperatingSystemName(osAndSp);
                            }
                        }

                        if (operatingSystemInformation.ContainsKey("CSName"))
                        {
                            // CSName is the host name as WMI reports it, stored unchanged.
                            _operatingSystem.HostName = operatingSystemInformation["CSName"];
                        }

                        // When the registry name is not used or is empty, the WMI Name property is
                        // the fallback.
                        if (string.IsNullOrEmpty(_operatingSystem.OsName) && operatingSystemInformation.ContainsKey("Name"))
                        {
                            _operatingSystem.OsName = operatingSystemInformation["Name"];
                        }

                        if (operatingSystemInformation.ContainsKey("OSArchitecture"))
                        {
                            // The system is treated as 64-bit when OSArchitecture contains "64".
                            _operatingSystem.Is64Bits = operatingSystemInformation["OSArchitecture"].Contains("64");
                        }
                    }

                    // feature update version
                    try
                    {
                        // Opened read-only. A missing key gives null and is skipped, and a
                        // registry error is logged without discarding the WMI fields already
                        // filled.
                        using (var localKey =
                            Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                        {
                            if (localKey != null)
                            {
                                // A missing DisplayVersion gives a null FeatureUpdateVersion.
                                object value = localKey.GetValue("DisplayVersion");
                                _operatingSystem.FeatureUpdateVersion = value != null ? value.ToString() : null;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger().Error(ex);
                    }
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error("An error occurs while getting operating system information", err);
                }
            }

            return _operatingSystem;
        }

        #endregion

        #region Summary

        /// <summary>
        /// List caches for the summary readers. Each is null until its reader first runs, and it
        /// becomes null again after ForceRefresh.
        /// </summary>
        private static IModelList<HardwareModel> _infoProcessor;
        private static IModelList<HardwareModel> _infoMemory;
        private static IModelList<HardwareModel> _infoStorage;
        private static IModelList<HardwareModel> _tapeDriveInfo;
        private static IModelList<HardwareModel> _cdRomInfo;
        private static IModelList<HardwareModel> _floppyInfo;
        private static IModelList<HardwareModel> _infoPartition;
        private static IModelList<HardwareModel> _videoCard;
        private static IModelList<HardwareModel> _baseBoard;
        private static IModelList<HardwareModel> _biosInfo;
        private static IModelList<HardwareModel> _keyboard;
        private static IModelList<HardwareModel> _pointingDevices;
        private static IModelList<HardwareModel> _modems;
        private static IModelList<HardwareModel> _monitors;
        private static IModelList<HardwareModel> _printers;
        private static IModelList<HardwareModel> _portConnectors;
        private static IModelList<HardwareModel> _soundDevices;
        private static IModelList<HardwareModel> _systemControllers;
        /// <summary>
        /// Cache for GetInstalledSoftware, holding the merged dictionary values.
        /// </summary>
        private static IModelList<ApplicationsModel> _installedSoftware;

        /// <summary>
        /// The Uninstall key path read under HKLM and under each loaded user hive.
        /// </summary>
        private const string SoftwareKey32Bits = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// The Wow6432Node path, where 64-bit Windows keeps the uninstall entries of 32-bit
        /// programs.
        /// </summary>
        private const string SoftwareKey64Bits = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Description: Get Info of each CPU
        /// </summary>
        /// <returns></returns>
        public static IModelList<HardwareModel> GetInfoProcessor()
        {
            Logger.GetLogger().Debug("GetInfoProcessor()");

            if (_infoProcessor == null)
            {
                try
                {
                    // Created before the query, so a failure caches whatever was added so far
                    // until ForceRefresh.
                    _infoProcessor = new ModelList<HardwareModel>();

                    // One entry is added for each Win32_Processor row.
                    var result = GetWmiObject("WIN32_Processor");

                    if (result != null)
                    {
                        foreach (var row in result)
                        {
                            ProcessorModel processorModel = new ProcessorModel();

                            processorModel = GetProcessor();

                            _infoProcessor.Add(processorModel);
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error(err);
                }
            }

            Logger.GetLogger().Debug("return GetInfoProcessor()");
            return _infoProcessor;
        }

        /// <summary>
        /// Description: Get Memory Info
        /// </summary>
        /// <returns></returns>
        public static IModelList<HardwareModel> GetInfoMemory()
        {
            Logger.GetLogger().Debug("GetInfoMemory()");

            if (_infoMemory == null)
            {
                try
                {
                    // Built from ManagementObjects directly rather than through the string
                    // overload, so numeric columns such as Capacity keep their WMI types.
                    _infoMemory = new ModelList<HardwareModel>();

                    var scope = new ManagementScope(DefaultScope);
                    // No property list is set, so every Win32_PhysicalMemory column is fetched.
                    var query = new SelectQuery
                    {
                        ClassName = "Win32_PhysicalMemory"
                    };

                    var searcher = new ManagementObjectSearcher(scope, query);

                    foreach (var item in searcher.Get())
                    {
                        // Items that are not ManagementObjects are skipped, since every property
                        // read below needs one.
                        var managementObject = item as ManagementObject;

                        if (managementObject != null)
                        {
                            var memoryInfo = new MemoryModel();

                            // Caption is used only when Description is empty.
                            if (managementObject.TryGetPropertyValue(
                                "Description",
                                out string description)
                                && !string.IsNullOrWhiteSpace(description))
                            {
                                memoryInfo.Description = description;
                            }
                            else
                            {
                                if (managementObject.TryGetPropertyValue(
                                    "Caption",
                                    out string caption)
                                    && !string.IsNullOrWhiteSpace(caption))
                                {
                                    memoryInfo.Description = caption;
                                }
                            }

                            // TryGetPropertyValue only accepts a value already of the requested
                            // type. A boxed UInt64 matches ulong?, so for example 8589934592
                            // becomes Size "8589934592".
                            if (managementObject.TryGetPropertyValue(
                                "Capacity",
                                out ulong? capacity,
                                null)
                                && capacity != null)
                            {
                                memoryInfo.Size = $"{capacity}";
                            }

                            if (managementObject.TryGetPropertyValue(
                                "BankLabel",
                                out string bankLabel)
                                && !string.IsNullOrWhiteSpace(bankLabel))
                            {
                                memoryInfo.BankLabel = bankLabel;
                            }

                            // A MemoryType of 0 is treated as unknown, and SMBIOSMemoryType is
                            // tried instead.
                            if (managementObject.TryGetPropertyValue(
                                "MemoryType",
                                out ushort? memoryTypeUShort,
                                null)
                                && memoryTypeUShort != null
                                && memoryTypeUShort > 0)
                            {
                                // The cast uses the MemoryType enum from the inventory models,
                                // aliased at the top of the file. A code with no named member
                                // prints as its number.
                                memoryInfo.MemoryType = ((MemoryType)memoryTypeUShort).ToString();
                            }
                            else
                            {
                                if (managementObject.TryGetPropertyValue(
                                    "SMBIOSMemoryType",
                                    out uint? memoryTypeUInt,
                                    null)
                                    && memoryTypeUInt != null
                                    && memoryTypeUInt > 0)
                                {
                                    // SMBIOSMemoryType codes are mapped through a separate enum,
                                    // because the two properties use different code tables.
                                    memoryInfo.MemoryType = ((SMBIOSMemoryType)memoryTypeUInt).ToString();
                                }
                            }

                            if (managementObject.TryGetPropertyValue(
                                    "Manufacturer",
                                    out string manufacturer)
                                && !string.IsNullOrWhiteSpace(manufacturer))
                            {
                                memoryInfo.Manufacturer = manufacturer;
                            }

                            if (managementObject.TryGetPropertyValue(
                                    "PartNumber",
                                    out string partNumber)
                                && !string.IsNullOrWhiteSpace(partNumber))
                            {
                                // PartNumber wins over Model whenever both are non-blank.
                                memoryInfo.Product = partNumber;
                            }
                            else
                            {
                                if (managementObject.TryGetPropertyValue(
                                        "Model",
                                        out string model)
                                    && !string.IsNullOrWhiteSpace(model))
                                {
                                    memoryInfo.Product = model;
                                }
                            }

                            if (managementObject.TryGetPropertyValue(
                                    "DeviceLocator",
                                    out string deviceLocator)
                                && !string.IsNullOrWhiteSpace(deviceLocator))
                            {
                                memoryInfo.SlotNumber = deviceLocator;
                            }

                            // ConfiguredClockSpeed must be a boxed UInt32. If it is absent, null
                            // or of another type, Speed stays unset.
                            if (managementObject.TryGetPropertyValue(
                                    "ConfiguredClockSpeed",
                                    out uint? configuredClockSpeed,
                                    null)
                                && configuredClockSpeed != null)
                            {
                                memoryInfo.Speed = $"{configuredClockSpeed}";
                            }

                            if (managementObject.TryGetPropertyValue(
                                    "SerialNumber",
                                    out string serialNumber)
                                && !string.IsNullOrWhiteSpace(serialNumber))
                            {
                                memoryInfo.SerialNumber = serialNumber;
                            }

                            if (managementObject.TryGetPropertyValue(
                                    "Tag",
                                    out string tag)
                                && !string.IsNullOrWhiteSpace(tag))
                            {
                                memoryInfo.Info = tag;
                            }

                            // One MemoryModel is added for each module object, even when every
                            // field stayed unset.
                            _infoMemory.Add(memoryInfo);
                        }
                    }
                }
                catch (Exception err)
                {
                    // A failure part way through the loop keeps the modules added so far in the
                    // cached list.
                    Logger.GetLogger().Error("An error occurs while getting memory information", err);
                }
            }

            Logger.GetLogger().Debug("return GetInfoMemory()");
            return _infoMemory;
        }

        /// <summary>
        /// Description: Get Storage Information
        /// </summary>
        /// <returns></returns>
        public static IModelList<HardwareModel> GetInfoStorage()
        {
            Logger.GetLogger().Debug("GetInfoStorage()");

            if (_infoStorage == null)
            {
                try
                {
                    // Created before the query, so a failure caches a partial list until
                    // ForceRefresh.
                    _infoStorage = new ModelList<HardwareModel>();

                    var scope = new ManagementScope(DefaultScope);
                    var query = new SelectQuery
                    {
                        ClassName = "Win32_DiskDrive"
                    };

                    var searcher = new ManagementObjectSearcher(scope, query);

                    foreach (var item in searcher.Get())
                    {
                        var managementObject = item as ManagementObject;

                        // A disk whose MediaType is missing or is not a string is skipped, just
                        // like the unmatched media types below.
                        if (managementObject != null
                            && managementObject.TryGetPropertyValue(
                                "MediaType",
                                out string mediaType))
                        {
                            DriveType driveType;

                            // Removable and External are checked before Fixed. Media types that
                            // match neither are left out entirely.
                            if (mediaType.Contains("Removable") || mediaType.Contains("External"))
                            {
                                driveType = DriveType.Removable;
                            }
                            else if (mediaType.Contains("Fixed"))
                            {
                                driveType = DriveType.Fixed;
                            }
                            else
                            {
                                continue;
                            }

                            // These reads ignore their boolean results. A missing or mistyped
                            // value simply leaves that field null.
                            managementObject.TryGetPropertyValue(
                                "Description",
                                out string description);

                            managementObject.TryGetPropertyValue(
                                "Index",
                                out uint? index,
                                null);

                            managementObject.TryGetPropertyValue(
                                "Manufacturer",
                                out string manufacturer);

                            managementObject.TryGetPropertyValue(
                                "Model",
                                out string model);

                            managementObject.TryGetPropertyValue(
                                "InterfaceType",
                                out string interfaceType);

                            managementObject.TryGetPropertyValue(
                                "Name",
                                out string name);

                            managementObject.TryGetPropertyValue(
                                "SerialNumber",
                                out string serialNumber);

                            managementObject.TryGetPropertyValue(
                                "Size",
                                out ulong? size,
                                null);

                            managementObject.TryGetPropertyValue(
                                "Status",
                                out string status);

                            managementObject.TryGetPropertyValue(
                                "FirmwareRevision",
                                out string version);

                            // Index is narrowed from uint to int, for example 3u becomes 3. Size
                            // is stored as a decimal byte count.
                            var storageModel = new DiskDriveModel
                            {
                                Description = description,
                                Index = (int?)index,
                                Manufacturer = manufacturer,
                                Model = model,
                                InterfaceType = interfaceType,
                                Name = name,
                                Type = driveType.ToString(), // Fixed/Removable
                                SerialNumber = serialNumber,
                                Size = size != null ? $"{size}" : null,
                                Status = status,
                                Version = version
                            };

                            // Only disks classed as Fixed or Removable are added, one entry per
                            // disk.
                            _infoStorage.Add(storageModel);
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error(err);
                }
            }

            Logger.GetLogger().Debug("return GetInfoStorage()");
            return _infoStorage;
        }

        /// <summary>
        ///     Description: Get Tape Drive Info
        /// </summary>
        /// <returns></returns>
        public static IModelList<HardwareModel> GetTapeDriveInfo()
        {
            Logger.GetLogger().Debug("GetTapeDriveInfo()");

            if (_tapeDriveInfo == null)
            {
                try
                {
                    // Created before the query, so a failure caches a partial list until
                    // ForceRefresh.
                    _tapeDriveInfo = new ModelList<HardwareModel>();

                    // Each Win32_TapeDrive row becomes one model, and absent keys leave their
                    // fields null.
                    var result = GetWmiObject("WIN32_TapeDrive");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            TapeDriveModel drive = new TapeDriveModel();

                            if (row.ContainsKey("Caption"))
                            {
                                drive.Caption = row["Caption"];
                            }

                            if (row.ContainsKey("Description"))
                            {
                                drive.Description = row["Description"];
                            }

                            if (row.ContainsKey("Id"))
                            {
                                drive.Id = row["Id"];
                            }

                            if (row.ContainsKey("Manufacturer"))
                            {
                                drive.Manufacturer = row["Manufacturer"];
                            }

                            if (row.ContainsKey("MediaType"))
                            {
                                drive.MediaType = row["MediaType"];
                            }

                            if (row.ContainsKey("Name"))
                            {
                                drive.Name = row["Name"];
                            }

                            if (row.ContainsKey("MaxMediaSize"))
                            {
                                // MaxMediaSize is stored as Size, kept as flattened text.
                                drive.Size = row["MaxMediaSize"];
                            }

                            _tapeDriveInfo.Add(drive);
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error(err);
                }
            }

            Logger.GetLogger().Debug("return GetTapeDriveInfo()");
            return _tapeDriveInfo;
        }

        /// <summary>
        ///     Description: GetCdRomInfo
        /// </summary>
        /// <returns></returns>
        public static IModelList<HardwareModel> GetCdRomInfo()
        {
            Logger.GetLogger().Debug("GetCdRomInfo()");

            if (_cdRomInfo == null)
            {
                try
                {
                    // Created before the query, so a failure caches a partial list until
                    // ForceRefresh.
                    _cdRomInfo = new ModelList<HardwareModel>();

                    // Each Win32_CDROMDrive row becomes one model. A drive with no Size value gets
                    // empty text rather than null.
                    var result = GetWmiObject("WIN32_CDROMDrive");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            CDROMDriveModel cdrom = new CDROMDriveModel();

                            if (row.ContainsKey("Caption"))
                            {
                                cdrom.Caption = row["Caption"];
                            }

                            if (row.ContainsKey("Description"))
                            {
                                cdrom.Description = row["Description"];
                            }

                            if (row.ContainsKey("Manufacturer"))
                            {
                                cdrom.Manufacturer = row["Manufacturer"];
                            }

                            if (row.ContainsKey("MediaType"))
                            {
                                cdrom.MediaType = row["MediaType"];
                            }

                            if (row.ContainsKey("Name"))
                            {
                                cdrom.Name = row["Name"];
                            }

                            if (row.ContainsKey("Size"))
                            {
                                cdrom.Size = row["Size"];
                            }

                            _cdRomInfo.Add(cdrom);
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error(err);
                }
            }

            Logger.GetLogger().Debug("return GetCdRomInfo()");
            return _cdRomInfo;
        }

        /// <summary>
        ///     Description: Get Floppy Drive Info
        /// </summary>
        /// <returns></returns>
        public static IModelList<HardwareModel> GetFloppyInfo()
        {
            Logger.GetLogger().Debug("GetFloppyInfo()");

            if (_floppyInfo == null)
            {
                try
                {
                    // Created before the query, so a failure caches a partial list until
                    // ForceRefresh.
                    _floppyInfo = new ModelList<HardwareModel>();

                    // Each Win32_FloppyDrive row becomes one model, with MaxMediaSize stored as
                    // Size.
                    var result = GetWmiObject("WIN32_FloppyDrive");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            FloppyDriveModel floppy = new FloppyDriveModel();

                            if (row.ContainsKey("Caption"))
                            {
                                floppy.Caption = row["Caption"];
                            }

                            if (row.ContainsKey("Description"))
                            {
                                floppy.Description = row["Description"];
                            }

                            if (row.ContainsKey("Manufacturer"))
                            {
                                floppy.Manufacturer = row["Manufacturer"];
                            }

                            if (row.ContainsKey("Name"))
                            {
                                floppy.Name = row["Name"];
                            }

                            if (row.ContainsKey("MaxMediaSize"))
                            {
                                floppy.Size = row["MaxMediaSize"];
                            }

                            _floppyInfo.Add(floppy);
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error(err);
                }
            }

            Logger.GetLogger().Debug("return GetFloppyInfo()");
            return _floppyInfo;
        }

        /// <summary>
        ///     Description: Get Partition Information
        /// </summary>
        /// <returns></returns>
        public static IModelList<HardwareModel> GetInfoPartition()
        {
            Logger.GetLogger().Debug("GetInfoPartition()");

            if (_infoPartition == null)
            {
                try
                {
                    _infoPartition = new ModelList<HardwareModel>();

                    // The feature state and the namespace check are worked out once for each
                    // build, not for each partition.
                    var optionalFeatureState = GetOptionalFeatureState("BitLocker");
                    // An Unknown feature state still allows the BitLocker query, as long as the
                    // namespace can be reached.
                    var canBitLocker = (optionalFeatureState == OptionalFeatureState.Unknown || optionalFeatureState == OptionalFeatureState.Installed)
                        && CheckNamespace(BitLockerDataNamespace);

                    _logger.Info($"Can request BitLocker data: {canBitLocker}");

                    var scope = new ManagementScope(DefaultScope);
                    var query = new SelectQuery
                    {
                        ClassName = "Win32_DiskDrive"
                    };

                    var searcher = new ManagementObjectSearcher(scope, query);

                    foreach (var item in searcher.Get())
                    {
                        var managementObject = item as ManagementObject;

                        if (managementObject != null
                            && managementObject.TryGetPropertyValue("MediaType", out string mediaType))
                        {
                            DriveType driveType;

                            // Removable and External are checked before Fixed. Media types that
                            // match neither are left out entirely.
                            if (mediaType.Contains("Removable") || mediaType.Contains("External"))
                            {
                                driveType = DriveType.Removable;
                            }
                            else if (mediaType.Contains("Fixed"))
                            {
                                driveType = DriveType.Fixed;
                            }
                            else
                            {
                                continue;
                            }

                            // indexOut stays null when Index is missing, and the same value is
                            // reused for every partition of this disk.
                            if (managementObject.TryGetPropertyValue("Index", out uint? indexOut, null))
                            {
                                Logger.GetLogger().Debug($"Processing disk #{indexOut}");
                            }

                            var queryRelated = new RelatedObjectQuery
                            {
                                RelationshipClass = "Win32_DiskDriveToDiskPartition",
                                SourceObject = managementObject.Path.Path
                            };

                            var searcherRelated = new ManagementObjectSearcher(scope, queryRelated);

                            foreach (var foundItem in searcherRelated.Get())
                            {
                                var managementObjectLogical = foundItem as ManagementObject;

                                if (managementObjectLogical != null)
                                {
                                    // indexLogical holds the partition's Index and is copied into
                                    // every entry built from that partition.
                                    if (managementObjectLogical.TryGetPropertyValue(
                                        "Index",
                                        out uint? indexLogical,
                                        null))
                                    {
                                        Logger.GetLogger().Debug($"Processing partition #{indexLogical}");
                                    }

                                    var queryLogical = new RelatedObjectQuery
                                    {
                                        RelationshipClass = "Win32_LogicalDiskToPartition",
                                        SourceObject = managementObjectLogical.Path.Path
                                    };

                                    var searcherRelatedLogical = new ManagementObjectSearcher(scope, queryLogical);

                                    foreach (var foundLogicalDisk in searcherRelatedLogical.Get())
                                    {
                                        var managementObjectPhysicalDisk = foundLogicalDisk as ManagementObject;

                                        if (managementObjectPhysicalDisk != null)
                                        {
                                            // Each read may leave its value null, and the model
                                            // then keeps that null.
                                            managementObjectPhysicalDisk.TryGetPropertyValue(
                                                "FileSystem",
                                                out string fileSystem);

                                            managementObjectPhysicalDisk.TryGetPropertyValue(
                                                "FreeSpace",
                                                out ulong? freeSpace,
                                                null);

                                            managementObjectPhysicalDisk.TryGetPropertyValue(
                                                "DeviceID",
                                                out string deviceId);

                                            managementObjectPhysicalDisk.TryGetPropertyValue(
                                                "VolumeName",
                                                out string volumeName);

                                            managementObjectPhysicalDisk.TryGetPropertyValue(
                                                "Size",
                                                out ulong? totalSize,
                                                null);

                                            // One partition entry is added for each logical disk
                                            // on each partition of each disk. A partition with no
                                            // logical disk adds nothing.
                                            var partition = new PartitionModel
                                            {
                                                DiskIndex = (int?) indexOut,
                                                Index = (int?) indexLogical,
                                                FileSystem = fileSystem,
                                                FreeSpace = freeSpace != null ? $"{freeSpace}" : null,
                                                Letter = deviceId,
                                                Type = driveType.ToString(),
                                                VolumeName = volumeName,
                                                TotalSize = totalSize != null ? $"{totalSize}" : null,
                                                ProtectionStatus = ProtectionStatus.Unknown,
                                                SystemPartition = (OperatingSystemDrive is string systemDrive)
                                                                    && !string.IsNullOrWhiteSpace(systemDrive)
                                                                    && !string.IsNullOrWhiteSpace(deviceId)
                                                                    && deviceId == systemDrive
                                            };

                                            // BitLocker is queried once per entry, with one WMI
                                            // query each, and only when the feature and namespace
                                            // checks passed. OperatingSystemDrive, used just
                                            // above, is cached after its first success, so the
                                            // system-drive check stops querying once it has
                                            // succeeded.
                                            if (canBitLocker)
                                            {
                                                // Passed by ref, but SetBitLockerInfo only sets a
                                                // property on it and never replaces the object.
                                                SetBitLockerInfo(ref partition);
                                            }

                                            // Entries are added in disk, then partition, then
                                            // logical-disk order.
                                            _infoPartition.Add(partition);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error(err);
                }
            }

            Logger.GetLogger().Debug("return GetInfoPartition()");
            return _infoPartition;
        }

        /// <summary>
        /// True only when connecting to the namespace succeeds. Any failure, such as a missing
        /// namespace or denied access, is logged and gives false.
        /// </summary>
        private static bool CheckNamespace(string @namespace)
        {
            var result = false;
            try
            {
                var scope = new ManagementScope(@namespace);
                // Connect makes the connection attempt now, so failures surface here rather than
                // at the first query.
                scope.Connect();

                result = true;
            }
            catch (Exception ex)
            {
                _logger.Warn("Unable to check namespace: " + @namespace, ex);
            }

            return result;
        }

        /// <summary>
        /// Throws for a blank name before any query is made. After that it never throws, and it
        /// falls back to Unknown.
        /// </summary>
        private static OptionalFeatureState GetOptionalFeatureState(string featureName)
        {
            if (string.IsNullOrWhiteSpace(featureName))
            {
                throw new ArgumentNullException(nameof(featureName));
            }

            var state = OptionalFeatureState.Unknown;
            try
            {
                var scope = new ManagementScope(DefaultScope);

                // The feature name is placed inside double quotes in the WQL condition.
                var query = new SelectQuery
                {
                    ClassName = "Win32_OptionalFeature",
                    Condition = "Name = \"" + featureName + "\""
                };

                var searcher = new ManagementObjectSearcher(scope, query);

                var managementObject = searcher.SingleOrDefault();

                // An InstallState that is not a uint leaves the state as Unknown.
                if (managementObject != null
                    && managementObject.TryGetPropertyValue("InstallState", out uint installState, 0u))
                {
                    // The InstallState number is cast straight to OptionalFeatureState, and a
                    // number without a named member keeps its numeric value.
                    state = (OptionalFeatureState)installState;
                }

                _logger.Info($"State of the Optional Feature {featureName}: {state}");
            }
            catch (Exception ex)
            {
                _logger.Warn("Unable to retrieve " + featureName + " feature status", ex);
            }

            return state;
        }

        /// <summary>
        /// Fills ProtectionStatus from the Win32_EncryptableVolume whose DriveLetter matches the
        /// partition's letter, for example "C:".
        /// </summary>
        private static void SetBitLockerInfo(ref PartitionModel model)
        {
            // Without a drive letter there is no value to filter Win32_EncryptableVolume on, so
            // ProtectionStatus stays Unknown.
            if (model == null || string.IsNullOrWhiteSpace(model.Letter))
            {
                return;
            }

            try
            {
                var scope = new ManagementScope(BitLockerDataNamespace);

                var query = new SelectQuery
                {
                    ClassName = "Win32_EncryptableVolume",
                    Condition = "DriveLetter = \"" + model.Letter + "\""
                };

                var searcher = new ManagementObjectSearcher(scope, query);

                // No volume, or several volumes, for the letter give null here, leaving
                // ProtectionStatus at Unknown.
                var managementObject = searcher.SingleOrDefault();
                if (managementObject != null
                    && managementObject.TryGetPropertyValue("ProtectionStatus", out uint protectionStatus, 0u))
                {
                    // The uint status is cast directly to ProtectionStatus.
                    model.ProtectionStatus = (ProtectionStatus) protectionStatus;
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves ProtectionStatus as it was, and the partition is still added
                // by the caller.
                _logger.Warn("Unable to retrieve BitLocker information for partition " + model.Letter, ex);
            }
        }

        /// <summary>
        ///     Description: Get Video Card
        /// </summary>
        /// <returns></returns>
        public static IModelList<HardwareModel> GetVideoCard()
        {
            Logger.GetLogger().Debug("GetVideoCard()");

            if (_videoCard == null)
            {
                try
                {
                    // Created before the query, so a failure caches a partial list until
                    // ForceRefresh.
                    _videoCard = new ModelList<HardwareModel>();

                    var result = GetWmiObject("WIN32_VideoController");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            VideoCardModel video = new VideoCardModel();

                            if (row.ContainsKey("AdapterCompatibility"))
                            {
                                // AdapterCompatibility serves as the manufacturer name.
                                video.Manufacturer = row["AdapterCompatibility"];
                            }

                            if (row.ContainsKey("VideoProcessor"))
                            {
                                video.Chipset = row["VideoProcessor"];
                            }

                            // An empty AdapterRAM leaves Memory unset.
                            if (row.ContainsKey("AdapterRAM") && row["AdapterRAM"] != string.Empty)
                            {
                                video.Memory = row["AdapterRAM"];
                            }

                            if (row.ContainsKey("Name"))
                            {
                                video.Name = row["Name"];
                            }

                            if (row.ContainsKey("CurrentHorizontalResolution") &&
                                row.ContainsKey("CurrentVerticalResolution"))
                            {
                                // For example, 1920 and 1080 give "1920 x 1080". When the
                                // controller reports no resolution, both flattened values are
                                // empty and the result is " x ".
                                video.Resolution = $"{row["CurrentHorizontalResolution"]} x " +
                                                   $"{row["CurrentVerticalResolution"]}";
                            }

                            _videoCard.Add(video);
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error(err);
                }
            }

            Logger.GetLogger().Debug("return GetVideoCard()");
            return _videoCard;
        }

        /// <summary>
        ///     Description: Get base board
        /// </summary>
        /// <returns></returns>
        public static IModelList<HardwareModel> GetBaseBoard()
        {
            Logger.GetLogger().Debug("GetBaseBoard()");

            if (_baseBoard == null)
            {
                try
                {
                    _baseBoard = new ModelList<HardwareModel>();

                    // Each Win32_BaseBoard row becomes one model with manufacturer, model and
                    // serial number.
                    var result = GetWmiObject("WIN32_BaseBoard");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            BaseBoardModel baseBoard = new BaseBoardModel();

                            if (row.ContainsKey("Manufacturer"))
                            {
                                baseBoard.Manufacturer = row["Manufacturer"];
                            }

                            if (row.ContainsKey("Model"))
                            {
                                baseBoard.Model = row["Model"];
                            }

                            if (row.ContainsKey("SerialNumber"))
                            {
                                baseBoard.SerialNumber = row["SerialNumber"];
                            }

                            _baseBoard.Add(baseBoard);
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error(err);
                }
            }

            Logger.GetLogger().Debug("return GetBaseBoard()");
            return _baseBoard;
        }

        /// <summary>
        ///     Description : Get BIOS information
        /// </summary>
        /// <returns></returns>
        public static IModelList<HardwareModel> GetBiosInfo()
        {
            Logger.GetLogger().Debug("GetBiosInfo()");

            if (_biosInfo == null)
            {
                try
                {
                    _biosInfo = new ModelList<HardwareModel>();

                    // One BiosModel is merged from four sources in turn and added as the only list
                    // entry.
                    var biosInfo = new BiosModel();

                    // Manufacturer and Model are set from each computer-system row without a
                    // check, so these values take precedence over the fallbacks that follow.
                    var result = GetWmiObject("WIN32_ComputerSystem");
                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            if (row.ContainsKey("Manufacturer"))
                            {
                                biosInfo.Manufacturer = row["Manufacturer"];
                            }

                            if (row.ContainsKey("Model"))
                            {
                                biosInfo.Model = row["Model"];
                            }
                        }
                    }

                    result = GetWmiObject("WIN32_SystemEnclosure");
                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            // Manufacturer and model fall back in order, from the computer system
                            // to the enclosure to the base board. The BIOS loop below overwrites
                            // Manufacturer and SerialNumber regardless.
                            if (string.IsNullOrEmpty(biosInfo.Manufacturer) && row.ContainsKey("Manufacturer"))
                            {
                                biosInfo.Manufacturer = row["Manufacturer"];
                            }

                            if (row.ContainsKey("ChassisTypes"))
                            {
                                biosInfo.Type = row["ChassisTypes"];
                            }

                            if (row.ContainsKey("SerialNumber"))
                            {
                                biosInfo.SerialNumber = row["SerialNumber"];
                            }

                            if (row.ContainsKey("SMBIOSAssetTag"))
                            {
                                biosInfo.AssetTag = row["SMBIOSAssetTag"];
                            }
                        }
                    }

                    result = GetWmiObject("WIN32_BaseBoard");
                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            if (string.IsNullOrEmpty(biosInfo.Manufacturer) && row.ContainsKey("Manufacturer"))
                            {
                                biosInfo.Manufacturer = row["Manufacturer"];
                            }

                            if (string.IsNullOrEmpty(biosInfo.Model) && row.ContainsKey("Model"))
                            {
                                biosInfo.Model = row["Model"];
                            }

                            if (string.IsNullOrEmpty(biosInfo.SerialNumber) && row.ContainsKey("SerialNumber"))
                            {
                                biosInfo.SerialNumber = row["SerialNumber"];
                            }
                        }
                    }

                    // No scope is given, so the library's default scope is used instead of
                    // DefaultScope.
                    var objClass = new ManagementClass("WIN32_BIOS");
                    var biosInstances = objClass.GetInstances();

                    foreach (var mo in biosInstances)
                    {
                        // The BIOS values are read with plain indexers. A null Manufacturer,
                        // BIOSVersion, SerialNumber or ReleaseDate throws, and the catch then
                        // leaves _biosInfo as the empty list created above, because biosInfo is
                        // only added after the loop.
                        biosInfo.Manufacturer = mo["Manufacturer"].ToString();
                        // The version strings are joined with a trailing space after each one.
                        foreach (string version in (string[]) mo["BIOSVersion"])
                        {
                            // VersionBios starts as null, and concatenation treats null as empty,
                            // so versions "A" and "B" give "A B ".
                            biosInfo.VersionBios = biosInfo.VersionBios + version + " ";
                        }

                        biosInfo.SerialNumber = mo["SerialNumber"].ToString();
                        var biosDate = mo["ReleaseDate"].ToString();
                        // ReleaseDate is a CIM datetime that starts with yyyyMMdd. For example,
                        // "20190315000000.000000+000" gives 15 March 2019, and only the date part
                        // is kept, as ticks.
                        var year = biosDate.Substring(0, 4);
                        var month = biosDate.Substring(4, 2);
                        var day = biosDate.Substring(6, 2);
                        var released = new DateTime(Convert.ToInt32(year), Convert.ToInt32(month),
                            Convert.ToInt32(day));
                        // Ticks count 100-nanosecond intervals since 1 January 0001, taken from a
                        // date whose kind is Unspecified.
                        biosInfo.DateBios = released.Ticks;
                    }

                    _biosInfo.Add(biosInfo);
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error(err);
                }
            }

            Logger.GetLogger().Debug("return GetBiosInfo()");
            return _biosInfo;
        }

        /// <summary>
        ///     Description: Get Keyboard Information
        /// </summary>
        /// <returns></returns>
        public static IModelList<HardwareModel> GetKeyboard()
        {
            Logger.GetLogger().Debug("GetKeyboard()");

            if (_keyboard == null)
            {
                try
                {
                    _keyboard = new ModelList<HardwareModel>();

                    var result = GetWmiObject("WIN32_Keyboard");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            KeyboardModel keyboard = new KeyboardModel();

                            if (row.ContainsKey("Caption"))
                            {
                                keyboard.Caption = row["Caption"];
                            }

                            if (row.ContainsKey("Description"))
                            {
                                keyboard.Description = row["Description"];
                            }

                            if (row.ContainsKey("NumberOfFunctionKeys"))
                            {
                                keyboard.NbFunctionKeys = row["NumberOfFunctionKeys"];
                            }

                            // Type is a fixed label and is not read from WMI.
                            keyboard.Type = "Keyboard";

                            _keyboard.Add(keyboard);
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error(err);
                }
            }

            Logger.GetLogger().Debug("return GetKeyboard()");
            return _keyboard;
        }

        /// <summary>
        ///     Description: Get PointingDevices
        /// </summary>
        /// <returns></returns>
        public static IModelList<HardwareModel> GetPointingDevices()
        {
            Logger.GetLogger().Debug("GetPointingDevices()");

            if (_pointingDevices == null)
            {
                try
                {
                    _pointingDevices = new ModelList<HardwareModel>();

                    var result = GetWmiObject("WIN32_PointingDevice");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            PointingDeviceModel pointingDevice = new PointingDeviceModel();

                            if (row.ContainsKey("Caption"))
                            {
                                pointingDevice.Caption = row["Caption"];
                            }

                            if (row.ContainsKey("Description"))
                            {
                                pointingDevice.Description = row["Description"];
                            }

                            if (row.ContainsKey("DeviceInterface"))
                            {
                                // The numeric codes are cast to enums, and a non-numeric value
                                // throws, which aborts the whole list.
                                pointingDevice.Interface =
                                    ((PointingDeviceInterface)int.Parse(row["DeviceInterface"])).ToString();
                            }

                            if (row.ContainsKey("PointingType"))
                            {
                                // PointingType is converted the same way as DeviceInterface, and a
                                // code without a named member prints as its number.
                                pointingDevice.Type = ((PointingDeviceType)int.Parse(row["PointingType"])).ToString();
                            }

                            if (row.ContainsKey("Manufacturer"))
                            {
                                pointingDevice.Manufacturer = row["Manufacturer"];
                            }

                            _pointingDevices.Add(pointingDevice);
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error(err);
                }
            }

            Logger.GetLogger().Debug("return GetPointingDevices()");
            return _pointingDevices;
        }

        /// <summary>
        ///     Description: GetModems
        /// </summary>
        /// <returns></returns>
        public static IModelList<HardwareModel> GetModems()
        {
            Logger.GetLogger().Debug("GetModems()");

            if (_modems == null)
            {
                try
                {
                    _modems = new ModelList<HardwareModel>();

                    var result = GetWmiObject("WIN32_POTSModem");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            ModemModel modemModel = new ModemModel();

                            if (row.ContainsKey("Name"))
                            {
                                modemModel.Name = row["Name"];
                            }

                            if (row.ContainsKey("Description"))
                            {
                                modemModel.Description = row["Description"];
                            }

                            if (row.ContainsKey("Model"))
                            {
                                modemModel.Model = row["Model"];
                            }

                            if (row.ContainsKey("DeviceType"))
                            {
                                // DeviceType is stored as the modem's Type, unchanged.
                                modemModel.Type = row["DeviceType"];
                            }

                            _modems.Add(modemModel);
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error(err);
                }
            }

            Logger.GetLogger().Debug("return GetModems()");
            return _modems;
        }

        /// <summary>
        ///     Description: GetMonitors
        /// </summary>
        /// <returns></returns>
        public static IModelList<HardwareModel> GetMonitors()
        {
            Logger.GetLogger().Debug("GetMonitors()");

            if (_monitors == null)
            {
                try
                {
                    _monitors = new ModelList<HardwareModel>();

                    var result = GetWmiObject("WIN32_DesktopMonitor");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            MonitorModel monitorModel = new MonitorModel();

                            if (row.ContainsKey("Manufacturer"))
                            {
                                monitorModel.Manufacturer = row["Manufacturer"];
                            }

                            if (row.ContainsKey("Description"))
                            {
                                monitorModel.Description = row["Description"];
                            }

                            if (row.ContainsKey("Caption"))
                            {
                                monitorModel.Caption = row["Caption"];
                            }

                            if (row.ContainsKey("MonitorType"))
                            {
                                monitorModel.MonitorType = row["MonitorType"];
                            }

                            if (row.ContainsKey("InstallDate"))
                            {
                                // InstallDate is kept as the raw WMI text, without any date
                                // conversion.
                                monitorModel.BuildDate = row["InstallDate"];
                            }

                            if (row.ContainsKey("PNPDeviceID"))
                            {
                                // PNPDeviceID is stored as the monitor's serial number.
                                monitorModel.SerialNumber = row["PNPDeviceID"];
                            }

                            _monitors.Add(monitorModel);
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error(err);
                }
            }

            Logger.GetLogger().Debug("return GetMonitors()");
            return _monitors;
        }

        private static string Speed(long speed)
        {
            // Speed is in bits per second and is shown in megabits. For example, 1000000000 gives
            // "1000", and 100000 gives "0" because of integer division.
            return $"{speed / 1000 / 1000}";
        }


        private static string IPAddress(byte[] ipAddress)
        {
            var ip = "";

            for (var j = 0; j < ipAddress.Length; j++)
            {
                if (j != 0)
                {
                    ip += ".";
                }

                ip += ipAddress[j].ToString();
            }

            return ip;
        }

        /// <summary>
        /// A null object or a blank name gives null without touching WMI. An indexer failure is
        /// logged with its message only, and null is returned.
        /// </summary>
        private static object GetWMIProperty(ManagementObject mo, string propertyName)
        {
            object propertyValue = null;

            if ((mo != null) && !string.IsNullOrEmpty(propertyName))
            {
                try
                {
                    propertyValue = mo[propertyName];
                }
                catch (Exception ex)
                {
                    Logger.GetLogger(typeof(UtilsWMI))
                        .Error(
                            "Impossible to get property {0} from WMI object : {1}",
                            propertyName,
                            ex.Message);
                }
            }

            return propertyValue;
        }

        /// <summary>
        /// Converts one PropertyData into a CLR value for Extract&lt;T&gt;. Types such as SInt32 or
        /// Real64 reach the default branch, which writes to the console and returns null.
        /// </summary>
        private static object Extract<D>(D @object, PropertyData property)
        {
            if (property.Value == null)
            {
                return null;
            }

            switch (property.Type)
            {
                case CimType.Boolean:
                    // Scalar values are returned as nullable types and arrays as typed arrays. CIM
                    // datetimes are converted, and any other CIM type gives null.
                    return property.IsArray ? (object)(bool[])property.Value : (bool?)property.Value;
                case CimType.String:
                    return property.IsArray ? (object)(string[])property.Value : (string)property.Value;
                case CimType.UInt16:
                    return property.IsArray
                        ? (object)(ushort[])property.Value
                        : (ushort?)property.Value;
                case CimType.UInt32:
                    return property.IsArray
                        ? (object)(uint[])property.Value
                        : (uint?)property.Value;
                case CimType.UInt64:
                    return property.IsArray
                        ? (object)(ulong[])property.Value
                        : (ulong?)property.Value;
                case CimType.DateTime:
                    // A DateTime property is parsed from its CIM text, for example
                    // "20190315000000.000000+000". A DateTime array fails the string cast and
                    // throws, which Extract<T> catches.
                    return ManagementDateTimeConverter.ToDateTime((string)property.Value);
                default:
                    Console.WriteLine(property.Type + " not supported");
                    return null;
            }
        }

        public static T Extract<T>(ManagementBaseObject mbo) where T : new()
        {
            // Needs a public parameterless constructor. Properties of T with no WMI counterpart
            // keep their default values.
            var result = new T();
            var type = typeof(T);
            BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            foreach (PropertyData property in mbo.Properties)
            {
                // Properties are matched to T's public instance properties by name, ignoring case.
                // A value that fails to convert is skipped and logged at debug level.
                PropertyInfo pi = type.GetProperty(property.Name, flags);
                if (pi != null)
                {
                    try
                    {
                        // The converted value must be assignable to the target property. A UInt32
                        // comes back boxed as uint, which suits both a uint and a uint? property.
                        var value = Extract(result, property);
                        pi?.SetValue(result, value);
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger().Debug(ex);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lists every interface that supports IPv4, reading addresses only for those that are up.
        /// A failure on one interface is logged and that interface is left out, while the others
        /// are still returned.
        /// </summary>
        private static NetworkInterfaceModel[] GetNetworkInterfaces()
        {
            var networkInterfacesList = new List<NetworkInterfaceModel>();
            foreach (var current in NetworkInterface.GetAllNetworkInterfaces())
            {
                Logger.GetLogger().Debug("Network interface found: " + current.Name);

                try
                {
                    var adapterProperties = current.GetIPProperties();

                    //Skip if interface does not support IPv4
                    if ((adapterProperties == null) || !current.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        continue;
                    }

                    var properties = adapterProperties.GetIPv4Properties();

                    //Skip if interface does not support IPv4
                    if (properties == null)
                    {
                        continue;
                    }

                    var physicalAddress = current.GetPhysicalAddress();

                    // Every entry carries the same local host name. MacAddress is NetworkTools'
                    // text form of the physical address.
                    var networkInterface = new NetworkInterfaceModel
                    {
                        Hostname = Dns.GetHostName(),
                        SettingId = current.Id,
                        MacAddress = NetworkTools.MacAddress(physicalAddress),
                        AdapterName = current.Description,
                        IpStatus = current.OperationalStatus.ToString()
                    };

                    // Speed, DHCP, DNS and addressing are filled only for interfaces that are up.
                    // Other interfaces keep just their identity and status.
                    if (current.OperationalStatus == OperationalStatus.Up)
                    {
                        //https://msdn.microsoft.com/en-us/library/system.net.networkinformation.networkinterface.speed%28v=vs.110%29.aspx
                        //Gets the speed of the network interface.
                        networkInterface.Speed = Speed(current.Speed);
                        networkInterface.Dhcp = properties.IsDhcpEnabled;
                        if (networkInterface.Dhcp)
                        {
                            // Registry.GetValue returns null when the interface key does not
                            // exist, and ToString then throws, which drops this interface through
                            // the catch. When the key exists without NameServer, the empty default
                            // is returned.
                            var nameServer = Microsoft.Win32.Registry.GetValue(
                                    $@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\services\Tcpip\Parameters\Interfaces\{current.Id}",
                                    "NameServer",
                                    string.Empty)
                                .ToString();
                            // DHCP DNS counts as automatic only when the interface has no static
                            // NameServer value in the registry.
                            networkInterface.DnsAuto = nameServer == string.Empty;
                        }

                        // i counts accepted servers, so skipped site-local entries do not use up
                        // the primary or the secondary slot.
                        var i = 0;
                        // The first two DNS servers that are not IPv6 site-local become the
                        // primary and the secondary server. Any further servers are ignored.
                        foreach (var dns in adapterProperties.DnsAddresses)
                        {
                            if (dns.IsIPv6SiteLocal)
                            {
                                continue;
                            }

                            if (i == 0)
                            {
                                // IPAddress joins the bytes with dots, which gives the usual text
                                // for an IPv4 server.
                                networkInterface.Dns = IPAddress(dns.GetAddressBytes());
                            }
                            else if (i == 1)
                            {
                                networkInterface.DnsSecondary = IPAddress(dns.GetAddressBytes());
                            }

                            i++;
                        }

                        foreach (var addr in adapterProperties.GatewayAddresses)
                        {
                            // When several gateways exist, the last one listed is kept.
                            networkInterface.Gateway = addr.Address.ToString();
                        }

                        foreach (var addr in adapterProperties.UnicastAddresses)
                        {
                            if (addr.IPv4Mask.Equals(new System.Net.IPAddress(new byte[4])))
                            {
                                continue;
                            }

                            // When several addresses remain, the last one sets IpAddress, Netmask
                            // and NetworkAddress together, so the three always describe the same
                            // address.
                            networkInterface.IpAddress = addr.Address.ToString();
                            networkInterface.Netmask = addr.IPv4Mask.ToString();
                            networkInterface.NetworkAddress =
                                NetworkTools.GetNetworkAddress(networkInterface.IpAddress, networkInterface.Netmask);
                        }
                    }

                    networkInterfacesList.Add(networkInterface);
                }
                catch (Exception e)
                {
                    Logger.GetLogger().Error(e);
                }
            }

            // Copied into a fixed-size array in list order.
            var networkInterfaces = new NetworkInterfaceModel[networkInterfacesList.Count];

            for (var i = 0; i < networkInterfacesList.Count; i++)
            {
                networkInterfaces[i] = networkInterfacesList[i];
            }

            return networkInterfaces;
        }

        /// <summary>
        /// Not cached: each call reads the network stack again through GetNetworkInterfaces, so
        /// ForceRefresh has no effect here.
        /// </summary>
        public static IModelList<HardwareModel> GetNetworkAdapters()
        {
            IModelList<HardwareModel> networkInterfaces = new ModelList<HardwareModel>();

            var networksInterfacesList = GetNetworkInterfaces();
            foreach (var networkinterface in networksInterfacesList)
            {
                networkInterfaces.Add(networkinterface);
            }

            return networkInterfaces;
        }

        public static IModelList<HardwareModel> GetPrinters()
        {
            Logger.GetLogger().Debug("GetPrinters()");

            if (_printers == null)
            {
                try
                {
                    // Created before the query, so a failure caches a partial list until
                    // ForceRefresh.
                    _printers = new ModelList<HardwareModel>();

                    var result = GetWmiObject("WIN32_Printer");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            PrinterModel printerModel = new PrinterModel();

                            if (row.ContainsKey("Name"))
                            {
                                printerModel.Name = row["Name"];
                            }

                            if (row.ContainsKey("PortName"))
                            {
                                printerModel.Port = row["PortName"];
                            }

                            if (row.ContainsKey("DriverName"))
                            {
                                printerModel.Driver = row["DriverName"];
                            }

                            if (row.ContainsKey("WorkOffline"))
                            {
                                // The flattened WorkOffline value is "True" or "False", which
                                // Boolean.TryParse reads in any letter case.
                                bool workOffline = false;
                                // An unparseable WorkOffline value counts as not offline, so the
                                // printer is reported as ready.
                                Boolean.TryParse(row["WorkOffline"], out workOffline);
                                printerModel.Ready = !workOffline;
                            }

                            _printers.Add(printerModel);
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error(err);
                }
            }

            Logger.GetLogger().Debug("return GetPrinters()");
            return _printers;
        }

        public static IModelList<HardwareModel> GetPortConnectors()
        {
            Logger.GetLogger().Debug("GetPortConnectors()");

            if (_portConnectors == null)
            {
                try
                {
                    // Created before the query, so a failure caches a partial list until
                    // ForceRefresh.
                    _portConnectors = new ModelList<HardwareModel>();

                    var result = GetWmiObject("Win32_PortConnector");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            PortConnectorModel portConnectorModel = new PortConnectorModel();

                            if (row.ContainsKey("PortType"))
                            {
                                // A non-numeric PortType throws, and the catch ends the build with
                                // only the connectors added so far.
                                portConnectorModel.Type =
                                    ((PortConnectorType)int.Parse(row["PortType"])).ToString();
                            }

                            if (row.ContainsKey("Name"))
                            {
                                portConnectorModel.Name = row["Name"];
                            }

                            if (row.ContainsKey("ExternalReferenceDesignator"))
                            {
                                portConnectorModel.Interface = row["ExternalReferenceDesignator"];
                            }

                            _portConnectors.Add(portConnectorModel);
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error(err);
                }
            }

            Logger.GetLogger().Debug("return GetPortConnectors()");
            return _portConnectors;
        }

        public static IModelList<HardwareModel> GetSoundDevices()
        {
            Logger.GetLogger().Debug("GetSoundDevices()");

            if (_soundDevices == null)
            {
                try
                {
                    // Created before the query, so a failure caches a partial list until
                    // ForceRefresh.
                    _soundDevices = new ModelList<HardwareModel>();

                    var result = GetWmiObject("WIN32_SoundDevice");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            SoundCardModel sound = new SoundCardModel();

                            if (row.ContainsKey("ProductName"))
                            {
                                sound.Name = row["ProductName"];
                            }

                            if (row.ContainsKey("Manufacturer"))
                            {
                                sound.Manufacturer = row["Manufacturer"];
                            }

                            if (row.ContainsKey("StatusInfo"))
                            {
                                // StatusInfo is kept as its flattened number text.
                                sound.State = row["StatusInfo"];
                            }

                            if (row.ContainsKey("Description"))
                            {
                                sound.Description = row["Description"];
                            }

                            _soundDevices.Add(sound);
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error(err);
                }
            }

            Logger.GetLogger().Debug("return GetSoundDevices()");
            return _soundDevices;
        }

        public static IModelList<HardwareModel> GetSystemControllers()
        {
            Logger.GetLogger().Debug("GetSystemControllers()");

            if (_systemControllers == null)
            {
                try
                {
                    // Seven controller classes are appended into this one list in a fixed order,
                    // each entry tagged with a Type label. A null result for one class is skipped,
                    // and the next class is still read.
                    _systemControllers = new ModelList<HardwareModel>();

                    var result = GetWmiObject("WIN32_FloppyController");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            ControllerModel controller = new ControllerModel();

                            if (row.ContainsKey("Caption"))
                            {
                                controller.Caption = row["Caption"];
                            }

                            if (row.ContainsKey("Description"))
                            {
                                controller.Description = row["Description"];
                            }

                            if (row.ContainsKey("Manufacturer"))
                            {
                                controller.Manufacturer = row["Manufacturer"];
                            }

                            if (row.ContainsKey("Name"))
                            {
                                controller.Name = row["Name"];
                            }

                            controller.Type = "Floppy controller";

                            _systemControllers.Add(controller);
                        }
                    }


                    // A separate query per class, and each class's rows are added right after the
                    // previous class's rows.
                    result = GetWmiObject("WIN32_IDEController");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            ControllerModel controller = new ControllerModel();

                            if (row.ContainsKey("Caption"))
                            {
                                controller.Caption = row["Caption"];
                            }

                            if (row.ContainsKey("Description"))
                            {
                                controller.Description = row["Description"];
                            }

                            if (row.ContainsKey("Manufacturer"))
                            {
                                controller.Manufacturer = row["Manufacturer"];
                            }

                            if (row.ContainsKey("Name"))
                            {
                                controller.Name = row["Name"];
                            }

                            controller.Type = "IDE controller";

                            _systemControllers.Add(controller);
                        }
                    }


                    result = GetWmiObject("WIN32_SCSIController");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            ControllerModel controller = new ControllerModel();

                            if (row.ContainsKey("Caption"))
                            {
                                controller.Caption = row["Caption"];
                            }

                            if (row.ContainsKey("Description"))
                            {
                                controller.Description = row["Description"];
                            }

                            if (row.ContainsKey("Manufacturer"))
                            {
                                controller.Manufacturer = row["Manufacturer"];
                            }

                            if (row.ContainsKey("Name"))
                            {
                                controller.Name = row["Name"];
                            }

                            if (row.ContainsKey("HardwareVersion"))
                            {
                                // Only SCSI rows copy HardwareVersion.
                                controller.HardwareVersion = row["HardwareVersion"];
                            }

                            controller.Type = "SCSI controller";

                            _systemControllers.Add(controller);
                        }
                    }


                    result = GetWmiObject("WIN32_InfraredDevice");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            ControllerModel controller = new ControllerModel();

                            if (row.ContainsKey("Caption"))
                            {
                                controller.Caption = row["Caption"];
                            }

                            if (row.ContainsKey("Description"))
                            {
                                controller.Description = row["Description"];
                            }

                            if (row.ContainsKey("Manufacturer"))
                            {
                                controller.Manufacturer = row["Manufacturer"];
                            }

                            if (row.ContainsKey("Name"))
                            {
                                controller.Name = row["Name"];
                            }

                            controller.Type = "Infrared controller";

                            _systemControllers.Add(controller);
                        }
                    }


                    result = GetWmiObject("WIN32_USBController");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            ControllerModel controller = new ControllerModel();

                            if (row.ContainsKey("Caption"))
                            {
                                controller.Caption = row["Caption"];
                            }

                            if (row.ContainsKey("Description"))
                            {
                                controller.Description = row["Description"];
                            }

                            if (row.ContainsKey("Manufacturer"))
                            {
                                controller.Manufacturer = row["Manufacturer"];
                            }

                            if (row.ContainsKey("Name"))
                            {
                                controller.Name = row["Name"];
                            }

                            controller.Type = "USB controller";

                            _systemControllers.Add(controller);
                        }
                    }


                    result = GetWmiObject("WIN32_1394Controller");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            ControllerModel controller = new ControllerModel();

                            if (row.ContainsKey("Caption"))
                            {
                                controller.Caption = row["Caption"];
                            }

                            if (row.ContainsKey("Description"))
                            {
                                controller.Description = row["Description"];
                            }

                            if (row.ContainsKey("Manufacturer"))
                            {
                                controller.Manufacturer = row["Manufacturer"];
                            }

                            if (row.ContainsKey("Name"))
                            {
                                controller.Name = row["Name"];
                            }

                            controller.Type = "1394 controller";

                            _systemControllers.Add(controller);
                        }
                    }


                    result = GetWmiObject("WIN32_PCMCIAController");

                    if (result != null)
                    {
                        foreach (Dictionary<string, string> row in result)
                        {
                            ControllerModel controller = new ControllerModel();

                            if (row.ContainsKey("Caption"))
                            {
                                controller.Caption = row["Caption"];
                            }

                            if (row.ContainsKey("Description"))
                            {
                                controller.Description = row["Description"];
                            }

                            if (row.ContainsKey("Manufacturer"))
                            {
                                controller.Manufacturer = row["Manufacturer"];
                            }

                            if (row.ContainsKey("Name"))
                            {
                                controller.Name = row["Name"];
                            }

                            controller.Type = "PCMCIA controller";

                            _systemControllers.Add(controller);
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.GetLogger().Error(err);
                }
            }

            return _systemControllers;
        }

        /// <summary>
        /// Keeps interfaces that are up and have a non-empty MAC text, in the order
        /// GetNetworkInterfaces returns them.
        /// </summary>
        public static NetworkInterfaceModel GetNetworkInterface()
        {
            var networksInterfacesList = new List<NetworkInterfaceModel>();
            var networksInterfaces = GetNetworkInterfaces();
            foreach (var networkinterface in networksInterfaces)
            {
                // IpStatus holds OperationalStatus.ToString(), so this compares against the same
                // "Up" text.
                if (networkinterface.IpStatus == OperationalStatus.Up.ToString() &&
                    !string.IsNullOrEmpty(networkinterface.MacAddress))
                {
                    networksInterfacesList.Add(networkinterface);
                }
            }

            NetworkInterfaceModel network = null;

            // Only the first matching interface is returned. With no match, the result is null and
            // an error is logged.
            if (networksInterfacesList.Count >= 1)
            {
                network = networksInterfacesList[0];
            }
            else
            {
                Logger.GetLogger(typeof(UtilsWMI)).Error("Unable to get a network interface up");
            }

            return network;
        }

        /// <summary>
        /// Tries four readings in order: the compact yyyyMMdd or yyyyMMddHHmmss form, a bare
        /// integer as Unix seconds, the given cultures, and last every neutral framework culture.
        /// Null means every step failed.
        /// </summary>
        private static DateTime? ParseDateTime(string datetime, CultureInfo[] cultures)
        {
            DateTime? convert = null;

            #region parse format : yyyyMMdd(HHmmss)?

            // format yyyyMMdd(HHmmss)?
            var regex = new Regex(
                @"^(?<Year>[0-9]{4})(?<Month>[0-9]{2})(?<Day>[0-9]{2})(?>(?<Hours>[0-9]{2})(?<Minutes>[0-9]{2})(?<Seconds>[0-9]{2}))?$");
            // For example, "20190315" gives 15 March 2019 at midnight local time, and
            // "20190315143000" adds 14:30:00. Any other shape falls through to the else branch.
            var match = regex.Match(datetime);
            if (match.Success)
            {
                try
                {
                    var year = int.Parse(match.Groups["Year"].Value);
                    var month = int.Parse(match.Groups["Month"].Value);
                    var day = int.Parse(match.Groups["Day"].Value);
                    // The time groups are empty when absent, so TryParse yields 0 for each of
                    // them.
                    int.TryParse(match.Groups["Hours"].Value, out int hour);
                    int.TryParse(match.Groups["Minutes"].Value, out int minutes);
                    int.TryParse(match.Groups["Seconds"].Value, out int seconds);

                    // An impossible date such as "20191301" matches the pattern but throws in the
                    // constructor. The catch logs it, and the neutral-culture pass at the end
                    // still runs.
                    convert = new DateTime(year, month, day, hour, minutes, seconds, DateTimeKind.Local);
                }
                catch (Exception e)
                {
                    Logger.GetLogger(typeof(UtilsWMI))
                        .Warn("Impossible to parse installation date : {0}{1}{2}", datetime, Environment.NewLine, e);
                }
            }

            #endregion

            #region parse unix datetime

            // if installation parsing has been failed, may be datetime is in unix datetime fromat, so parse it this case
            else
            {
                // A purely numeric value that is not eight or fourteen digits long is read as Unix
                // seconds. For example, 86400 gives 2 January 1970.
                if (long.TryParse(datetime, out long longValue))
                {
                    // The base date has Unspecified kind, so the result is not marked as UTC. A
                    // number too large for DateTime makes AddSeconds throw out of this method,
                    // since this branch has no catch.
                    convert = new DateTime(1970, 1, 1).AddSeconds(longValue);
                }

                #region parse in specified cultures

                else
                {
                    // These cultures are tried in the order given, and the first one that parses
                    // successfully wins.
                    if (cultures != null && cultures.Length > 0)
                    {
                        foreach (var culture in cultures)
                        {
                            // AssumeLocal treats a parsed value without a zone as local time.
                            if (DateTime.TryParse(datetime, culture.DateTimeFormat, DateTimeStyles.AssumeLocal, out DateTime result))
                            {
                                convert = DateTime.SpecifyKind(result, DateTimeKind.Local);
                                Logger.GetLogger(typeof(UtilsWMI))
                                    .Debug($"Parse date '{datetime}' from {culture} : {convert}");
                                break;
                            }

                            Logger.GetLogger(typeof(UtilsWMI))
                                .Debug($"Parse date '{datetime}' from {culture} : failed");
                        }

                        if (convert == null)
                        {
                            Logger.GetLogger(typeof(UtilsWMI))
                                .Warn("Impossible to parse installation date : {0}", datetime);
                        }
                    }
                }

                #endregion
            }

            #endregion

			#region parse in all existing cultures

	        // This is the last resort and applies whichever branch failed above. The neutral
	        // framework cultures are tried one by one, and the first successful parse wins. Null
	        // means no culture could read the value.
	        if (convert == null)
	        {
		        // create an list of invariant and neutral culture since date.ToString bugs if we try to format with specific cullture (exemple: au-AU)
		        var cultureInfos = CultureInfo.GetCultures(CultureTypes.FrameworkCultures)
			        .Where(x => x.CultureTypes.HasFlag(CultureTypes.NeutralCultures));

		        // Cultures are tried in the order the framework lists them, and each failure logs
		        // one debug line.
		        foreach (var culture in cultureInfos)
		        {
			        if (DateTime.TryParse(datetime, culture.DateTimeFormat, DateTimeStyles.AssumeLocal, out DateTime result))
			        {
				        convert = DateTime.SpecifyKind(result, DateTimeKind.Local);
				        Logger.GetLogger(typeof(UtilsWMI))
					        .Debug($"Parse date '{datetime}' from {culture.DisplayName} : {convert}");
				        break;
			        }

			        Logger.GetLogger(typeof(UtilsWMI))
				        .Debug($"Parse date '{datetime}' from {culture.DisplayName} : failed");
		        }
			}
	        #endregion

			return convert;
        }

        /// <summary>
        /// Null or empty input gives null without any parsing. Registry DWORDs go through ToString
        /// first, so the integer 20190315 becomes "20190315" and is read as a date, not as seconds.
        /// </summary>
        private static DateTime? ParseInstallDate(object wmiInstallDate)
        {
            DateTime? convert = null;
            var datetime = wmiInstallDate?.ToString();
            if (!string.IsNullOrEmpty(datetime))
            {
                // The current culture is tried first, then the UI culture, then the invariant
                // culture.
                var cultures = new[] {CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture, CultureInfo.InvariantCulture};
                convert = ParseDateTime(datetime, cultures);
            }

            return convert;
        }

        /// <summary>
        ///     Retrieves installed software from LOCAL_MACHINE registry.
        /// </summary>
        /// <param name="installedSoftwares">Installed softwares</param>
        /// <param name="registryUtil">Registry helper used to browse the keys</param>
        /// <param name="baseKey">Registry key (32/64 bits)</param>
        private static void GetInstalledSoftwaresUsingRegistry(
            IDictionary<string, ApplicationsModel> installedSoftwares,
            RegistryUtilsBase registryUtil,
            string baseKey)
        {
            // Each subkey of baseKey goes to ExtractApplicationModel together with the shared
            // dictionary, so entries merge with those already found.
            Logger.GetLogger().Info("Add or update installed software using Local Machine registry : " + baseKey);
            registryUtil.ForEachSubKey(
                baseKey,
                (subkey, name) =>
                {
                    Logger.GetLogger().Debug("Process " + subkey.Name + " for find application");

                    ExtractApplicationModel(installedSoftwares, subkey);
                });
        }

        /// <summary>
        /// Reads one Uninstall path under HKEY_USERS read-only. A path that does not exist returns
        /// quietly.
        /// </summary>
        private static void GetInstalledSoftwareInRegistryUserHive(
            string subKeyUninstallPath,
            IDictionary<string, ApplicationsModel> installedSoftwares)
        {
            using (var key = Microsoft.Win32.Registry.Users.OpenSubKey(subKeyUninstallPath, false))
            {
                if (key == null)
                {
                    return;
                }

                foreach (var subKeyName in key.GetSubKeyNames())
                {
                    // Each subkey is opened read-only and disposed once its values are read.
                    using (var subKey = key.OpenSubKey(subKeyName, false))
                    {
                        ExtractApplicationModel(installedSoftwares, subKey);
                    }
                }
            }
        }

        /// <summary>
        /// Merges one Uninstall registry entry into the dictionary, keyed by its raw DisplayName.
        /// </summary>
        private static void ExtractApplicationModel(
            IDictionary<string, ApplicationsModel> installedSoftwares,
            Microsoft.Win32.RegistryKey subkey)
        {
            var displayName = subkey.GetValue("DisplayName") as string;
            // SystemComponent is compared as text, so a DWORD 1 and a string "1" both count as
            // set.
            var systemComponent = subkey.GetValue("SystemComponent");
            // System components are filtered out before the name check, so they never trigger the
            // exception below.
            if (systemComponent != null && string.Format("{0}", systemComponent).Equals("1"))
            {
                Logger.GetLogger().Debug("Application found, " + displayName + " is system component, ignore it.");
                return;
            }

            if (string.IsNullOrEmpty(displayName))
            {
                // A key with no DisplayName throws. In the per-user path this aborts the rest of
                // that profile, because the catch is outside the subkey loop.
                throw new Exception(
                    $"Unable to process a registry key without display name : {subkey}");
            }

            Logger.GetLogger().Debug("Application found, " + displayName + " is not system component, deal with it.");

            ApplicationsModel application;

            // Entries are keyed by display name, so the same name from another source merges into
            // one entry. Fields that are already set are kept, which means the first source read
            // wins.
            if (installedSoftwares.ContainsKey(displayName))
            {
                application = installedSoftwares[displayName];
                Logger.GetLogger().Debug("Application already found, update it if needed");
            }
            else
            {
                application = new ApplicationsModel {Name = displayName};
                installedSoftwares.Add(displayName, application);
                Logger.GetLogger().Debug("Application not already found, add it.");
            }

            if (string.IsNullOrEmpty(application.Name))
            {
                application.Name = displayName;
            }

            if (string.IsNullOrEmpty(application.Publisher))
            {
                // Values that are not strings, such as a DWORD, give null through the as cast.
                application.Publisher = subkey.GetValue("Publisher") as string;
            }


            if (string.IsNullOrEmpty(application.Version))
            {
                application.Version = subkey.GetValue("DisplayVersion") as string;
            }

            if (application.InstallDate == null)
            {
                var installDate = subkey.GetValue("InstallDate");

                if (installDate != null)
                {
                    // ParseInstallDate can still return null, and then a later source with the
                    // same name gets another chance to fill the date.
                    application.InstallDate = ParseInstallDate(installDate);
                }
                else
                {
                    var installLocation = subkey.GetValue("InstallLocation") as string;

                    if (installLocation != null)
                    {
                        // When InstallDate is absent, the creation time of the install folder is
                        // used instead, in UTC.
                        if (Directory.Exists(installLocation))
                        {
                            // The folder time is UTC while parsed dates are local, so dates from
                            // the two paths differ in kind.
                            application.InstallDate = Directory.GetCreationTimeUtc(installLocation);
                        }
                    }
                }
            }

            // Unlike the fields above, the size is overwritten by every source that has the same
            // name. It becomes null when EstimatedSize is missing or is not a number.
            application.InstalledSize = long.TryParse(
                string.Format("{0}", subkey.GetValue("EstimatedSize")),
                out long size)
                ? $"{size}"
                : null;

            // Only the presence of a string QuietUninstallString matters. Its content is not
            // checked.
            if (subkey.GetValue("QuietUninstallString") is string)
            {
                application.uninstallerOption = UninstallOptions.QuietUninstaller;
            }
            else
            {
                if (subkey.GetValue("UninstallString") is string uninstallString)
                {
                    // An msiexec uninstall string counts as quiet-capable. Only a
                    // QuietUninstallString has priority over it.
                    bool isMsiexec =
                        uninstallString.StartsWith("msiexec.exe", StringComparison.InvariantCultureIgnoreCase);
                    // The prefix test ignores case, so "MsiExec.exe /X..." also counts as msiexec.
                    application.uninstallerOption = isMsiexec ? UninstallOptions.QuietUninstaller : UninstallOptions.Uninstaller;
                }
                else
                {
                    application.uninstallerOption = UninstallOptions.NoUninstaller;
                }
            }

            // Cleaning runs on the merged entry after every source, but the dictionary key stays
            // the raw DisplayName.
            CleanDisplayName(application);
        }


        /// <summary>
        /// Changes Name in place, and throws when Name is null because Replace is called on it.
        /// </summary>
        public static void CleanDisplayName(ApplicationsModel applicationModel)
        {
            if (!string.IsNullOrWhiteSpace(applicationModel.Version))
            {
                // For example, with Version "1.2.3", "Foo 1.2.3 (x64)" becomes "Foo" after the
                // version, parentheses, architecture tags and outer spaces are removed.
                applicationModel.Name = applicationModel.Name.Replace(applicationModel.Version, string.Empty);
            }

            // Parentheses become spaces rather than being removed. Inner runs of spaces are kept,
            // and only the ends are trimmed at the last step.
            applicationModel.Name = applicationModel.Name.Replace('(', ' ');
            applicationModel.Name = applicationModel.Name.Replace(')', ' ');
            // "x64" and "64-bit" are removed before the longer "64-bits", so "64-bits" leaves a
            // stray "s". The same applies to the 32-bit variants.
            applicationModel.Name = applicationModel.Name.Replace("x64", string.Empty);
            applicationModel.Name = applicationModel.Name.Replace("64-bit", string.Empty);
            applicationModel.Name = applicationModel.Name.Replace("64-bits", string.Empty);
            applicationModel.Name = applicationModel.Name.Replace("64 bit", string.Empty);
            applicationModel.Name = applicationModel.Name.Replace("64 bits", string.Empty);

            // The 32-bit tags follow the same order as the 64-bit ones above.
            applicationModel.Name = applicationModel.Name.Replace("x86", string.Empty);
            applicationModel.Name = applicationModel.Name.Replace("32-bit", string.Empty);
            applicationModel.Name = applicationModel.Name.Replace("32-bits", string.Empty);
            applicationModel.Name = applicationModel.Name.Replace("32 bit", string.Empty);
            applicationModel.Name = applicationModel.Name.Replace("32 bits", string.Empty);

            // Only the first dotted number left in the name is removed, for example "2.0" in "Tool
            // 2.0".
            var pattern = new Regex(@"\d+(\.\d+)+", RegexOptions.None, TimeSpan.FromMilliseconds(1000));
            // A one-second timeout bounds each regex, and a timeout throws
            // RegexMatchTimeoutException to the caller.
            var match = pattern.Match(applicationModel.Name);

            if (match.Success)
            {
                // string.Replace removes every occurrence of the matched text, so "Tool 2.0 for
                // 2.0" loses both copies.
                applicationModel.Name = applicationModel.Name.Replace(match.Value, string.Empty);
            }

            // A space-dash-space separator is removed, so "Foo - Bar" becomes "FooBar".
            var dashSeparator = new Regex(@"\s-\s", RegexOptions.None, TimeSpan.FromMilliseconds(1000));
            applicationModel.Name = dashSeparator.Replace(applicationModel.Name, string.Empty);

            applicationModel.Name = applicationModel.Name.Trim();
        }

        /// <summary>
        /// Get the list of the installed software.
        /// </summary>
        /// <returns>list of installed software</returns>
        public static IModelList<ApplicationsModel> GetInstalledSoftware()
        {
            // Order matters: earlier sources set Publisher, Version and InstallDate, and later
            // ones only fill gaps. InstalledSize, the uninstaller option and the Store publisher
            // are overwritten by later sources instead. With no catch here, any exception reaches
            // the caller and nothing is cached.
            if (_installedSoftware == null)
            {
                Logger.GetLogger(typeof(UtilsWMI)).Info("Start to retrieve installed softwares");
                IDictionary<string, ApplicationsModel> installedSoftwares =
                    new Dictionary<string, ApplicationsModel>();

                // Get the list of the installed software.
                GetInstalledApplicationsContextUsers(installedSoftwares);

                // Get installed application registered for HKEY_Local_machine
                // => for 32 bits program on 64 bits OS
                // => for 32-64 bits program
                var localMachineRU = new LocalMachineRegistryUtils();
                // Both HKLM views are read through one LocalMachineRegistryUtils instance.
                GetInstalledSoftwaresUsingRegistry(installedSoftwares, localMachineRU, SoftwareKey32Bits);

                // => for 64 bits program
                GetInstalledSoftwaresUsingRegistry(installedSoftwares, localMachineRU, SoftwareKey64Bits);
                // Store apps are merged last, matched to existing entries by Name.
                GetWinStoreApplications(installedSoftwares);

                Logger.GetLogger(typeof(UtilsWMI))
                    .Info(
                        $"End of retrieving all installed softwares, {installedSoftwares.Count} softwares found");
                // The dictionary values become the cached list, in the dictionary's enumeration
                // order.
                _installedSoftware = new ModelList<ApplicationsModel>(installedSoftwares.Values);
            }
            return _installedSoftware;
        }

        private static void GetWinStoreApplications(IDictionary<string, ApplicationsModel> installedSoftwares)
        {
            // A null result, meaning enumeration failed, adds nothing.
            var result = GetWmiObject("Win32_InstalledStoreProgram");

            if (result != null)
            {
                foreach (Dictionary<string, string> row in result)
                {
                    var name = row.TryGetValue("Name", out string value)
                        ? value
                        : null;

                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }

                    ApplicationsModel application;

                    // A registry entry with the same display name is reused. Store rows only fill
                    // Architecture and Version where they are empty.
                    if (installedSoftwares.TryGetValue(name, out ApplicationsModel existingApplication))
                    {
                        application = existingApplication;
                    }
                    else
                    {
                        application = new ApplicationsModel {Name = name};
                        installedSoftwares.Add(name, application);
                    }

                    if (string.IsNullOrEmpty(application.Architecture)
                        && row.TryGetValue("Architecture", out string architecture))
                    {
                        application.Architecture = architecture;
                    }

                    if (string.IsNullOrEmpty(application.Version)
                        && row.TryGetValue("Version", out string version))
                    {
                        application.Version = version;
                    }

                    // The Store publisher overwrites whatever an earlier registry source set for
                    // the same name.
                    application.Publisher = "Microsoft Store";

                    CleanDisplayName(application);
                }
            }
        }

        private static void GetInstalledApplicationsContextUsers(IDictionary<string, ApplicationsModel> installedSoftwares)
        {
            // Scans every folder under the profiles directory, not only the profiles that WMI
            // lists.
            var userProfileDirInfo = UtilsRegistry.GetUserProfilesDirectory();
            foreach (var userDirInfo in userProfileDirInfo.GetDirectories())
            {
                try
                {
                    // GetFiles only looks directly inside the profile folder for NTUSER.DAT.
                    var ntUserFileInfo = userDirInfo.GetFiles("NTUSER.DAT").FirstOrDefault();
                    // Profile folders with no NTUSER.DAT, such as shared or system folders, are
                    // skipped.
                    if (ntUserFileInfo == null || !ntUserFileInfo.Exists)
                    {
                        continue;
                    }

                    // Every user hive is loaded under the same fixed mount point. The finally
                    // block unloads it after each profile, even when reading fails, so the next
                    // profile can be loaded.
                    UtilsRegistry.LoadHiveUser(ntUserFileInfo.FullName);

                    // This gives paths such as "user\SOFTWARE\..." under HKEY_USERS, that is, the
                    // loaded hive's mount.
                    var subKeyUninstallPath32 = Path.Combine("user", SoftwareKey32Bits);
                    var subKeyUninstallPath64 = Path.Combine("user", SoftwareKey64Bits);

                    // Both Uninstall paths are read from the same loaded hive.
                    GetInstalledSoftwareInRegistryUserHive(subKeyUninstallPath32, installedSoftwares);
                    GetInstalledSoftwareInRegistryUserHive(subKeyUninstallPath64, installedSoftwares);
                }
                catch (Exception exp)
                {
                    _logger.Error(exp);
                }
                finally
                {
                    // Also runs when continue skips a folder, so UnloadHiveUser is called even
                    // when no hive was loaded for that folder.
                    UtilsRegistry.UnloadHiveUser();
                }
            }
        }


        private static BiosModel _biosModel;

        /// <summary>
        /// The same BIOS read as in GetBiosInfo, cached separately in _biosModel. With no catch, a
        /// null BIOS field throws to the caller after the empty model is already cached.
        /// </summary>
        private static BiosModel GetBios()
        {
            if (_biosModel == null)
            {
                _biosModel = new BiosModel();

                var objClass = new ManagementClass("WIN32_BIOS");
                var biosInstances = objClass.GetInstances();

                foreach (var mo in biosInstances)
                {
                    _biosModel.Manufacturer = mo["Manufacturer"].ToString();
                    foreach (string version in (string[]) mo["BIOSVersion"])
                    {
                        _biosModel.VersionBios = _biosModel.VersionBios + version + " ";
                    }

                    _biosModel.SerialNumber = mo["SerialNumber"].ToString();
                    var biosDate = mo["ReleaseDate"].ToString();
                    var year = biosDate.Substring(0, 4);
                    var month = biosDate.Substring(4, 2);
                    var day = biosDate.Substring(6, 2);
                    var released = new DateTime(Convert.ToInt32(year), Convert.ToInt32(month), Convert.ToInt32(day));
                    _biosModel.DateBios = released.Ticks;
                }
            }

            return _biosModel;
        }

        private static BaseBoardModel _motherBoardInfo;

        /// <summary>
        /// Caches one BaseBoardModel from the first Win32_BaseBoard row. The model is created
        /// before the query, so a null result caches an empty model.
        /// </summary>
        private static BaseBoardModel GetMotherBoardInfo()
        {
            if (_motherBoardInfo == null)
            {
                _motherBoardInfo = new BaseBoardModel();
                var result = GetWmiObject("WIN32_BaseBoard");

                if (result != null)
                {
                    foreach (Dictionary<string, string> row in result)
                    {
                        if (row.ContainsKey("Manufacturer"))
                        {
                            _motherBoardInfo.Manufacturer = row["Manufacturer"];
                        }

                        if (row.ContainsKey("Model"))
                        {
                            _motherBoardInfo.Model = row["Model"];
                        }

                        if (row.ContainsKey("SerialNumber"))
                        {
                            _motherBoardInfo.SerialNumber = row["SerialNumber"];
                        }

                        if (!row.ContainsKey("Name"))
                        {
                            // Only the first base board row is read. Name is set only if that row
                            // has one.
                            break;
                        }

                        _motherBoardInfo.Name = row["Name"];

                        break;
                    }
                }
            }

            return _motherBoardInfo;
        }

        /// <summary>
        /// Asks NetGetJoinInformation about the local machine, using a null server, and is true
        /// only for a domain join. A workgroup, no join, or any error gives false.
        /// </summary>
        private static bool IsInDomain()
        {
            var result = false;
            try
            {
                NetJoinStatus status;
                var ptrDomain = IntPtr.Zero;
                var returnValue = NetGetJoinInformation(null, out ptrDomain, out status);
                // The buffer is freed whenever one was returned, before the return code is
                // checked.
                if (ptrDomain != IntPtr.Zero)
                {
                    NetApiBufferFree(ptrDomain);
                }

                if (returnValue == 0)
                {
                    result = status == NetJoinStatus.NetSetupDomainName;
                }
                else
                {
                    // A nonzero code is raised as Win32Exception only to be logged by the catch
                    // below, so callers never see it.
                    throw new Win32Exception(returnValue);
                }
            }
            catch (Exception exc)
            {
                Logger.GetLogger(typeof(UtilsWMI)).Error(exc);
            }

            return result;
        }

        /// <summary>
        /// Looks up a SID through two LookupAccountName calls, the first for sizes and the second
        /// for data. Either lookup failing throws Win32Exception, because nothing here catches it.
        /// </summary>
        public static SecurityIdentifier GetSid()
        {
            var iPGlobalProps = IPGlobalProperties.GetIPGlobalProperties();

            // DomainName is the DNS domain from the IP configuration, and it can be empty.
            var domainName = iPGlobalProps.DomainName;
            // Major version 5 means the XP-era systems. On those, the workgroup name is dropped
            // when the machine is not joined to a domain.
            if (Environment.OSVersion.Version.Major == 5)
            {
                // in XP system it add the Workgroup in the end of the host name otherwise it add the domain
                var inDomain = IsInDomain();
                Logger.GetLogger(typeof(UtilsWMI)).Info("Use empty domain on XP-based OS : {0}", !inDomain);
                if (!inDomain)
                {
                    domainName = string.Empty;
                }
            }

            // The account looked up has the form "host.domain". When the domain is empty, this is
            // "host.".
            var host = $"{iPGlobalProps.HostName}.{domainName}";
            var lpSystemName = Environment.MachineName;

            // Zero sizes and null buffers make the first call report the sizes it needs.
            var cbSid = 0;
            var cchDomainName = 0;
            var use = 0;
            var err = 0;
            // The return value is ignored, and only the last error is checked below.
            LookupAccountName(
                host,
                lpSystemName,
                IntPtr.Zero,
                ref cbSid,
                null,
                ref cchDomainName,
                out use);

            err = Marshal.GetLastWin32Error();
            // The first LookupAccountName call passes no buffers, so it is expected to fail with
            // 122 (ERROR_INSUFFICIENT_BUFFER) and to fill cbSid and cchDomainName with the sizes
            // needed. Any other error means the lookup itself failed.
            if (err != 122)
            {
                Logger.GetLogger(typeof(UtilsWMI)).Error("Error during retrieve referenced domain name");
                throw new Win32Exception(err);
            }

            // Both buffers are sized from the lengths returned by the first call, so the two calls
            // must stay in this order.
            var referencedDomainName = new StringBuilder(cchDomainName);
            // The SID buffer is native memory, so it has to be freed on each exit path.
            var sid = Marshal.AllocHGlobal(cbSid);
            if (!LookupAccountName(
                host,
                lpSystemName,
                sid,
                ref cbSid,
                referencedDomainName,
                ref cchDomainName,
                out use))
            {
                err = Marshal.GetLastWin32Error();
                // The native SID buffer is freed on both the failure and the success path.
                // SecurityIdentifier copies what it needs before the FreeHGlobal below.
                Marshal.FreeHGlobal(sid);
                Logger.GetLogger(typeof(UtilsWMI)).Error("Error during retrieve System Identifier");
                throw new Win32Exception(err);
            }

            var securityIdentifier = new SecurityIdentifier(sid);
            Marshal.FreeHGlobal(sid);

            return securityIdentifier;
        }

        public static Guid GenerateGuidFromSid(SecurityIdentifier sid)
        {
            var toReturn = Guid.Empty;

            // Only SIDs with exactly seven dash-separated parts are used, such as S-1-5-21-a-b-c.
            // The last three sub-authorities are joined as text. Any other shape returns
            // Guid.Empty.
            var split = sid.Value.Split('-');
            // Index 0 holds "S", so indexes 4 to 6 are the last three sub-authorities. Each is at
            // most ten decimal digits, so the joined text is at most 30 characters, and decimal
            // digits are valid hex. For example, "S-1-5-21-1-22-333" gives "122333" followed by 26
            // zeros.
            if (split.Length == 7)
            {
                string hexFormat = split[4] + split[5] + split[6];
                // Guid(string) needs 32 hex digits, so the joined text is right-padded with zeros.
                // For example, "123" "456" "789" gives "123456789" followed by 23 zeros.
                for (int i = hexFormat.Length; i < 32; i++)
                {
                    hexFormat += "0";
                }

                toReturn = new Guid(hexFormat);
            }

            return toReturn;
        }

        /// <summary>
        /// CharSet.Auto selects the Unicode entry point, and SetLastError lets GetSid read the
        /// failure code through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool LookupAccountName(
            [In] [MarshalAs(UnmanagedType.LPTStr)]
            string systemName,
            [In] [MarshalAs(UnmanagedType.LPTStr)]
            string accountName,
            IntPtr sid,
            ref int cbSid,
            StringBuilder referencedDomainName,
            ref int cbReferencedDomainName,
            out int use);


        /// <summary>
        /// Retrieves the information about the join status of the machine.
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms721859%28v=vs.85%29.aspx
        /// </summary>
        /// <param name="server"></param>
        /// <param name="domain"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int NetGetJoinInformation(
            string server,
            out IntPtr domain,
            out NetJoinStatus status);

        /// <summary>
        /// Frees the buffer that NetGetJoinInformation allocated for the domain name.
        /// </summary>
        [DllImport("Netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// Returns the time since the last boot, trying WMI first and then the System Up Time
        /// performance counter. Null only when both fail.
        /// </summary>
        public static TimeSpan? GetUptime()
        {
            // WMI - Uptime
            try
            {
                var scope = new ManagementScope(DefaultScope);

                /* Query system for Operating System information */
                ObjectQuery query = new SelectQuery("SELECT * FROM Win32_OperatingSystem");
                var searcher = new ManagementObjectSearcher(scope, query);
                // The as cast is only a type check, since SingleOrDefault returns a
                // ManagementBaseObject.
                var managementObject = searcher.SingleOrDefault() as ManagementObject;
                if (managementObject != null)
                {
                    // Any failure here, including converting the boot time, falls through to the
                    // counter below.
                    var dt = ManagementDateTimeConverter.ToDateTime(GetPropertyValue(managementObject, "LastBootUpTime"));
                    // Both sides are compared in UTC so that time zone offsets cancel out. If WMI
                    // fails, the performance counter is tried next.
                    return DateTime.UtcNow - dt.ToUniversalTime();
                }
            }
            catch (Exception)
            { }

            // Perfmon
            try
            {
                // For example, a machine up for one hour gives about 3600 from the second
                // NextValue, which becomes a 01:00:00 span.
                using (var counter = new PerformanceCounter("System", "System Up Time"))
                {
                    // The first NextValue only primes the counter, and the second call returns the
                    // uptime in seconds.
                    counter.NextValue();
                    return TimeSpan.FromSeconds(counter.NextValue());
                }
            }
            catch (Exception)
            { }

            return null;
        }

        /// <summary>
        /// Return the ramdisk status.
        /// </summary>
        /// <returns></returns>
        public static bool GetRamDiskStatus()
        {
            // False when the driver is absent, the query fails, or Started is missing.
            bool ramDiskStarted = false;
            var result = GetWmiObject("Win32_SystemDriver");
            if (result != null)
            {
                foreach (Dictionary<string, string> row in result)
                {
                    if (row.ContainsKey("Name") && row["Name"] == "Ramdisk")
                    {
                        // Convert.ToBoolean reads "True" or "False" in any letter case. An empty
                        // flattened value throws FormatException to the caller.
                        if (row.ContainsKey("Started"))
                        {
                            // Only the first driver named "Ramdisk" is checked, and its Started
                            // value decides the result.
                            ramDiskStarted = Convert.ToBoolean(row["Started"]);
                        }
                        break;
                    }
                }
            }
            return ramDiskStarted;
        }

        /// <summary>
        /// Runs a WMI query on every read. The value is not cached.
        /// </summary>
        public static bool Is64BitOperatingSystem
        {
            get
            {
                var scope = new ManagementScope(DefaultScope);

                var query =
                    new SelectQuery
                    {
                        ClassName = "Win32_OperatingSystem",
                    };
                var searcher = new ManagementObjectSearcher(scope, query);
                var managementObject = searcher.SingleOrDefault() as ManagementObject;
                if (managementObject != null
                    && managementObject.TryGetPropertyValue("OSArchitecture", out string osArchitecture))
                {
                    // When OSArchitecture cannot be read, the framework's own 64-bit check is used
                    // instead.
                    return osArchitecture.Contains("64");
                }

                return Environment.Is64BitOperatingSystem;
            }
        }

        /// <summary>
        /// Accepts the base type so that ManagementBaseObject results can use it. Instances that
        /// are not ManagementObjects, such as embedded objects, return false.
        /// </summary>
        private static bool TryGetPropertyValue(
            this ManagementBaseObject mbo,
            string property,
            out string outValue)
        {
            outValue = null;

            if (!(mbo is ManagementObject managementObject))
            {
                return false;
            }

            return TryGetPropertyValue(managementObject, property, out outValue);
        }

        private static bool TryGetPropertyValue(
            this ManagementObject mo,
            string property,
            out string outValue)
        {
            var result = false;

            outValue = null;
            try
            {
                // Only string values count. A non-string or null property returns false, with a
                // null out value.
                if (mo[property] is string rawValue)
                {
                    // Trimming means "  C:  " comes back as "C:".
                    outValue = rawValue.Trim();
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger().Warn("Unable to retrieve property " + property + " in " + mo.Path.ClassName + " WMI object", ex);
            }

            return result;
        }

        private static bool TryGetPropertyValue<T>(
            this ManagementBaseObject mbo,
            string property,
            out T outValue,
            T defaultValue = default)
        {
            outValue = defaultValue;

            if (!(mbo is ManagementObject managementObject))
            {
                return false;
            }

            return TryGetPropertyValue(managementObject, property, out outValue, defaultValue);
        }

        /// <summary>
        /// Only an exact type match counts: a boxed uint does not match T = int or long, so those
        /// reads return false with the default.
        /// </summary>
        private static bool TryGetPropertyValue<T>(
            this ManagementObject mo,
            string property,
            out T outValue,
            T defaultValue = default)
        {
            var result = false;

            outValue = defaultValue;

            try
            {
                var rawValue = mo[property];
                // A value that already has the requested type is returned as is. Only enums get a
                // second chance, by parsing a string name.
                if (rawValue is T)
                {
                    T value = (T)rawValue;
                    outValue = value;
                    result = true;
                }
                else
                {
                    if (typeof (T).IsEnum)
                    {
                        if (rawValue is string enumNameValue)
                        {
                            // For example, a StartMode of "Auto" parses to the member named Auto.
                            // Enum.Parse is case-sensitive here, and an unknown name throws, which
                            // the catch turns into false.
                            outValue = (T)System.Enum.Parse(typeof (T), enumNameValue);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger().Warn(
                    "Unable to retrieve property " + property + " in " + mo.Path.ClassName + " WMI object",
                    ex);
            }

            return result;
        }

        /// <summary>
        /// The whole result is enumerated so that at most one item can be enforced.
        /// </summary>
        private static ManagementBaseObject SingleOrDefault(this ManagementObjectSearcher searcher)
        {
            if (searcher == null)
            {
                throw new ArgumentNullException(nameof(searcher));
            }

            try
            {
                // More than one match makes SingleOrDefault throw. That is logged and treated the
                // same as no match, so callers get null.
                return searcher.Get()
                    .Cast<ManagementBaseObject>()
                    .SingleOrDefault();
            }
            catch (Exception ex)
            {
                _logger.Warn("Unable to get the single item result of the query `" + searcher.Query?.QueryString + "`: " + ex.Message);
                _logger.Debug(ex.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Lists non-special profiles as UserProfile records. Query errors are not caught and reach
        /// the caller.
        /// </summary>
        public static UserProfile[] GetUserProfiles()
        {
            var scope = new ManagementScope(DefaultScope);

            var query = new SelectQuery
            {
                ClassName = "Win32_UserProfile",
                Condition = "Special = False"
            };

            var searcher = new ManagementObjectSearcher(scope, query);
            var collection = searcher.Get();

            IList<UserProfile> projectUserList = new List<UserProfile>();
            foreach (var item in collection)
            {
                var userProfile = item as ManagementObject;
                if (userProfile == null)
                {
                    continue;
                }

                string sid;
                bool isLoaded;
                string localPath;
                // Only SIDs starting with S-1-5-21 or S-1-12-1 are kept. The profile also needs a
                // boolean Loaded and a string LocalPath, otherwise it is skipped.
                if (!userProfile.TryGetPropertyValue("SID", out sid)
                    || (!sid.StartsWith("S-1-5-21") && !sid.StartsWith("S-1-12-1"))
                    || !userProfile.TryGetPropertyValue("Loaded", out isLoaded, false)
                    || !userProfile.TryGetPropertyValue("LocalPath", out localPath))
                {
                    // sid is null here when SID could not be read, so the log line shows an empty
                    // name.
                    _logger.Info($"User {sid} not detected as real user");
                    continue;
                }

                var newUserProfile = new UserProfile
                {
                    Sid = sid,
                    LocalPath = localPath,
                    IsLoaded = isLoaded
                };

                _logger.Debug("User found: " + sid + " -> " + localPath);

                projectUserList.Add(newUserProfile);
            }

            return projectUserList.ToArray();
        }

        /// <summary>
        /// Null when no single service matches. Convert.ToInt32 turns a null ProcessId into 0.
        /// </summary>
        public static int? GetServicePid(string serviceName)
        {
            var mo = GetService(serviceName);
            if (mo != null)
            {
                return Convert.ToInt32(mo["ProcessId"]);
            }

            return null;
        }

        /// <summary>
        /// Returns the single Win32_Service whose Name equals serviceName, or null when there are
        /// none or several.
        /// </summary>
        private static ManagementBaseObject GetService(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                throw new ArgumentNullException(nameof(serviceName));
            }

            var scope = new ManagementScope(DefaultScope);

            // Backslashes and double quotes are escaped so that the name fits inside the
            // double-quoted WQL string.
            var escapedServiceName = serviceName.Replace("\\", "\\\\").Replace("\"", "\\\"");

            // For example, a name containing a"b becomes a\"b inside the quoted condition.
            var query = new SelectQuery
            {
                ClassName = "Win32_Service",
                Condition = "Name=\"" + escapedServiceName + "\""
            };

            var searcher = new ManagementObjectSearcher(scope, query);
            return searcher.SingleOrDefault();
        }

        /// <summary>
        /// Try to get details about the service queried.
        /// </summary>
        /// <param name="serviceName">Name of the service to query.</param>
        /// <param name="service">Null if the service does not exist or if the query failed.</param>
        /// <returns>True if there was no issue retrieving the service, False otherwise.</returns>
        public static bool TryGetService(string serviceName, out ServiceModel service)
        {
            try
            {
                // ExtractServiceData copies every value into a new ServiceModel, so the WMI object
                // can be disposed afterwards.
                using (var serviceObject = GetService(serviceName))
                {
                    service = ExtractServiceData(serviceObject);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Unable to retrieve service: " + ex.Message);
                service = null;
            }

            // When the service is not found, GetService returns null and ExtractServiceData
            // throws. The catch then turns this into a false result.
            return service != null;
        }

        /// <summary>
        /// Not cached: each call queries every Win32_Service. An error stops the loop and returns
        /// the services gathered so far.
        /// </summary>
        public static IModelList<ServiceModel> GetServices()
        {
            var scope = new ManagementScope(DefaultScope);

            var query = new SelectQuery
            {
                ClassName = "Win32_Service"
            };

            var services = new ModelList<ServiceModel>();
            try
            {
                var searcher = new ManagementObjectSearcher(scope, query);
                foreach (var item in searcher.Get())
                {
                    if (item == null)
                    {
                        continue;
                    }

                    var service = ExtractServiceData(item);

                    if (service != null)
                    {
                        services.Add(service);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Unable to retrieve the services", ex);
            }

            return services;
        }

        /// <summary>
        /// Maps one Win32_Service object to a ServiceModel, and any property that cannot be read
        /// leaves its field unset.
        /// </summary>
        private static ServiceModel ExtractServiceData(ManagementBaseObject mbo)
        {
            if (mbo == null)
            {
                throw new ArgumentNullException(nameof(mbo));
            }

            var service = new ServiceModel();

            if (mbo.TryGetPropertyValue("Name", out string name))
            {
                service.TechnicalName = name;
            }

            if (mbo.TryGetPropertyValue("DisplayName", out string displayName))
            {
                service.Name = displayName;
            }

            ServiceStartMode startMode;
            // StartMode is a string such as "Auto", so it goes through the enum-name parse path of
            // TryGetPropertyValue.
            if (mbo.TryGetPropertyValue(
                    "StartMode",
                    out startMode,
                    ServiceStartMode.Unknown))
            {
                bool delayed;
                // The delayed flag is read only on version 10.0 and later. Earlier systems always
                // report plain Automatic.
                if ((startMode == ServiceStartMode.Auto
                    && Environment.OSVersion.Version >= new Version(10, 0)
                    && mbo.TryGetPropertyValue("DelayedAutoStart", out delayed, false))
                    && delayed)
                {
                    service.StartMode = $"{ServiceStartMode.DelayedAuto}";
                }
                else
                {
                    service.StartMode = $"{startMode}"; 
                }
            }

            if (mbo.TryGetPropertyValue("Description", out string description))
            {
                service.Description = description;
            }

            if (mbo.TryGetPropertyValue("PathName", out string path))
            {
                service.Path = path;
            }

            if (mbo.TryGetPropertyValue("Started", out bool started, false))
            {
                service.Started = started;
            }

            // ProcessId is a UInt32 in WMI and is narrowed to int, so 1234u becomes 1234.
            if (mbo.TryGetPropertyValue("ProcessId", out uint processId, 0u))
            {
                service.PID = (int) processId;
            }

            return service;
        }

        public static string GetCurrentUser()
        {
            var userName = string.Empty;
            try
            {
                // This searcher uses the library's default scope with a single query string.
                var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
                // First throws when no row is returned, and that is caught, so the result stays an
                // empty string.
                userName = (string) searcher.Get().Cast<ManagementBaseObject>().First()["UserName"];
            }
            catch (Exception exc)
            {
                _logger.Error(exc);
            }

            return userName;
        }

        /// <summary>
        /// Changes the start type through the Win32_Service ChangeStartMode method. A name with no
        /// match gives a null object, and GetMethodParameters then throws NullReferenceException.
        /// </summary>
        public static void ChangeServiceStartMode(string serviceName, ServiceStartMode startMode)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                throw new ArgumentNullException(nameof(serviceName));
            }

            using (var service = (ManagementObject) GetService(serviceName))
            {
                var parameters = service.GetMethodParameters("ChangeStartMode");
                switch (startMode)
                {
                    case ServiceStartMode.Auto:
                    case ServiceStartMode.DelayedAuto:
                        // DelayedAuto is sent as plain "Automatic". This method never sets or
                        // clears the delayed flag.
                        parameters["StartMode"] = "Automatic";
                        break;
                    case ServiceStartMode.Manual:
                        parameters["StartMode"] = "Manual";
                        break;
                    case ServiceStartMode.Disabled:
                        parameters["StartMode"] = "Disabled";
                        break;
                    default:
                        throw new NotSupportedException(
                            $"Change the service startup type to {startMode} is not supported.");
                }

                // With a parameters object, InvokeMethod returns the method's output parameters,
                // which include ReturnValue.
                var result = service.InvokeMethod("ChangeStartMode", parameters, null);

                if (result != null)
                {
                    // A ReturnValue of 0 means success, and any other code throws after logging. A
                    // null result from InvokeMethod neither logs nor throws.
                    int returnCode = Convert.ToInt32(result.Properties["ReturnValue"].Value);

                    if (returnCode == 0)
                    {
                        _logger.Info(
                            $"The startup type of the service {serviceName} has been successfully changed to {startMode}.");
                    }
                    else
                    {
                        _logger.Error(
                            $"An error occurred while changing the startup type of the service {serviceName} to {startMode}: {returnCode}");

                        throw new InvalidOperationException($"ChangeStartMode failed, return value: {returnCode}");
                    }
                }
            }
        }

        /// <summary>
        /// When the service is not found, the null object makes the indexer below throw
        /// NullReferenceException.
        /// </summary>
        public static ServiceStartMode GetServiceStartMode(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                throw new ArgumentNullException(nameof(serviceName));
            }

            using (var service = (ManagementObject) GetService(serviceName))
            {
                var mode = service["StartMode"] as string;
                switch (mode)
                {
                    // Win32_Service reports automatic services as "Auto". DelayedAutoStart is used
                    // only when it is a bool.
                    case "Auto":
                        object delayed = service["DelayedAutoStart"];
                        if (delayed is bool)
                        {
                            return ((bool)delayed) ? ServiceStartMode.DelayedAuto : ServiceStartMode.Auto;
                        }

                        return ServiceStartMode.Auto;
                    case "Manual":
                        return ServiceStartMode.Manual;
                    case "Disabled":
                        return ServiceStartMode.Disabled;
                }

                // Any other StartMode string, or a missing one, maps to Unknown.
                return ServiceStartMode.Unknown;
            }
        }

        /// <summary>
        /// Sets Display to the Caption of the single Win32_TimeZone instance, and leaves the model
        /// unchanged otherwise. The ref parameter itself is never reassigned.
        /// </summary>
        public static void SetTimeZoneDisplay(ref TimeZoneModel model)
        {
            var scope = new ManagementScope(DefaultScope);

            var query = new SelectQuery
            {
                ClassName = "Win32_TimeZone"
            };

            var searcher = new ManagementObjectSearcher(scope, query);
            var managementObject = searcher.SingleOrDefault();
            if (managementObject != null
                && managementObject.TryGetPropertyValue("Caption", out string caption))
            {
                model.Display = caption;
            }
        }

        /// <summary>
        /// A name ending in a backslash yields an empty string.
        /// </summary>
        private static string ParseThermalZoneName(string instanceName)
        {
            // InstanceName is reduced to the text after the last backslash and before the first
            // underscore. For example, "ACPI\ThermalZone\TZ00_0" gives "TZ00". A name with no
            // backslash is returned unchanged.
            var index = instanceName.LastIndexOf('\\');
            if (index == -1)
            {
                return instanceName;
            }

            var tempName = instanceName.Substring(index + 1);
            var signIndex = tempName.IndexOf('_');
            if (signIndex != -1)
            {
                return tempName.Substring(0, signIndex);
            }

            return tempName;
        }

        /// <summary>
        /// Get the system temperature. For the moment, only retrieve temperature of thermal zones.
        /// MSAcpi_ThermalZoneTemperature must not be 0K.
        /// </summary>
        /// <param name="temperatures">Array of temperature in Celcius.</param>
        /// <returns></returns>
        public static bool TryGetSystemTemperature(out TemperatureInfo[] temperatures)
        {
            // Reads each MSAcpi_ThermalZoneTemperature instance from the root\WMI scope and
            // converts it to degrees Celsius.
            try
            {
                var scope = new ManagementScope(WmiScope);

                var query = new SelectQuery
                {
                    ClassName = "MSAcpi_ThermalZoneTemperature"
                };

                var searcher = new ManagementObjectSearcher(scope, query);

                var managementObjects = searcher.Get().Cast<ManagementBaseObject>().ToArray();
                if (managementObjects.Length == 0)
                {
                    // An empty result is turned into an exception so that it follows the same
                    // warn-and-return-false path as a query failure.
                    throw new CustomException("No thermal zone found");
                }

                IList<TemperatureInfo> temperatureInfos = new List<TemperatureInfo>();
                foreach (ManagementBaseObject mbo in managementObjects)
                {
                    string instanceName;
                    // Zones whose InstanceName is missing or not a string are skipped without a
                    // warning.
                    if (!mbo.TryGetPropertyValue("InstanceName", out instanceName))
                    {
                        continue;
                    }

                    var thermalZoneId = ParseThermalZoneName(instanceName);

                    uint currentTemperature;
                    // CurrentTemperature must be a boxed UInt32, and any other type skips the zone
                    // with a warning.
                    if (!mbo.TryGetPropertyValue("CurrentTemperature", out currentTemperature))
                    {
                        _logger.Warn("Unable to find temperature for thermal zone: " + thermalZoneId);
                        continue;
                    }

                    // The given temperature is in tenth of Kelvin
                    var currentTemperatureCelsius = Math.Round((currentTemperature / 10d) - 273.15, 2);
                    // For example, a reading of 3032 tenths of a kelvin gives 303.2 - 273.15 =
                    // 30.05 degrees Celsius.
                    _logger.Debug($"Temperature for thermal zone {thermalZoneId}: {currentTemperatureCelsius}°C");

                    // Id is the entry's position in the result, 0, 1, 2 and so on, not an
                    // identifier taken from WMI.
                    var temperatureInfo = new TemperatureInfo
                    {
                        Id = (uint)temperatureInfos.Count,
                        Name = thermalZoneId,
                        Value = currentTemperatureCelsius
                    };
                    temperatureInfos.Add(temperatureInfo);
                }

                temperatures = temperatureInfos.ToArray();
            }
            catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.NotSupported)
            {
                // A NotSupported management error returns false without the warning logged for
                // other errors.
                temperatures = null;
            }
            catch (Exception ex)
            {
                _logger.Warn("Unable to find system temperatures: " + ex.Message);
                _logger.Debug(ex.StackTrace);
                temperatures = null;
            }

            // True only when at least one reading was kept. An empty list after skips also gives
            // false.
            return temperatures != null && temperatures.Length > 0;
        }

        /// <summary>
        /// Get the disks temperatures. For the moment, only retrieve temperature of thermal zones.
        /// MSFT_StorageReliabilityCounter.Temperature must not be 0K.
        /// </summary>
        /// <param name="temperatures">Array of temperature in Celcius.</param>
        /// <returns></returns>
        public static bool TryGetDisksTemperatures(out TemperatureInfo[] temperatures)
        {
            try
            {
                // Queries MSFT_PhysicalDisk in the storage namespace, then follows each disk to
                // its reliability counter.
                var scope = new ManagementScope(StorageDataNamespace);

                var query = new SelectQuery
                {
                    ClassName = "MSFT_PhysicalDisk"
                };

                var searcher = new ManagementObjectSearcher(scope, query);

                var managementObjects = searcher.Get().Cast<ManagementBaseObject>().ToArray();
                if (managementObjects.Length == 0)
                {
                    // An empty result is turned into an exception so that it follows the same
                    // warn-and-return-false path as a query failure.
                    throw new CustomException("No physical disk found");
                }

                IList<TemperatureInfo> temperatureInfos = new List<TemperatureInfo>();
                foreach (ManagementBaseObject mbo in managementObjects)
                {
                    string deviceIdString;
                    uint deviceId;
                    string friendlyName;
                    // Disks whose DeviceId is not a non-negative integer, or that have no friendly
                    // name, are skipped, because both values are needed for the result.
                    if (!mbo.TryGetPropertyValue("DeviceId", out deviceIdString)
                        || string.IsNullOrWhiteSpace(deviceIdString)
                        || !uint.TryParse(deviceIdString, out deviceId)
                        || !mbo.TryGetPropertyValue("FriendlyName", out friendlyName)
                        || string.IsNullOrWhiteSpace(friendlyName))
                    {
                        continue;
                    }

                    if (!(mbo is ManagementObject managementObject))
                    {
                        continue;
                    }

                    // The association from the disk to MSFT_StorageReliabilityCounter is expected
                    // to give exactly one counter.
                    var queryRelated = new RelatedObjectQuery
                    {
                        RelationshipClass = "MSFT_PhysicalDiskToStorageReliabilityCounter",
                        SourceObject = managementObject.Path.Path
                    };

                    var searcherRelatedLogical = new ManagementObjectSearcher(scope, queryRelated);

                    var managementBaseObject = searcherRelatedLogical.SingleOrDefault();
                    if (managementBaseObject == null)
                    {
                        _logger.Warn("No counter found for disk: " + friendlyName);
                        continue;
                    }

                    byte temperature;
                    // Temperature must be a boxed byte in WMI. Any other type skips the disk with
                    // a warning.
                    if (!managementBaseObject.TryGetPropertyValue("Temperature", out temperature, (byte)0))
                    {
                        _logger.Warn("Unable to find temperature for disk: " + friendlyName);
                        continue;
                    }

                    // A reading of 0 is treated as "no sensor value" and the disk is left out.
                    if (temperature == 0)
                    {
                        _logger.Warn("Temperature is not available for disk: " + friendlyName);
                        continue;
                    }

                    // The byte is used as degrees Celsius directly, with no conversion.
                    _logger.Debug($"Temperature for disk {friendlyName}: {temperature}°C");

                    // Unlike the thermal zones, Id here is the disk's own DeviceId parsed as a
                    // number.
                    var temperatureInfo = new TemperatureInfo
                    {
                        Id = deviceId,
                        Name = friendlyName,
                        Value = temperature
                    };

                    temperatureInfos.Add(temperatureInfo);
                }

                temperatures = temperatureInfos.ToArray();
            }
            catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.NotSupported)
            {
                temperatures = null;
            }
            catch (Exception ex)
            {
                _logger.Warn("Unable to find disks temperatures: " + ex.Message);
                _logger.Debug(ex.StackTrace);
                temperatures = null;
            }

            // True only when at least one disk reading was kept.
            return temperatures != null && temperatures.Length > 0;
        }

        #endregion

        #endregion
    }
}
