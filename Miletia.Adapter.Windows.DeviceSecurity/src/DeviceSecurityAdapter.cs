using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.DeviceSecurity;
using Miletia.Common.Commands.Monitor;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Models.Monitor;
using Miletia.Common.Utils;
using Miletia.Common.Windows;

namespace Miletia.Adapter.Windows.DeviceSecurity
{
    /// <summary>
    /// Device security adapter: reports the Windows security providers' health read by
    /// SecurityProvider and the device's health, and sets the USB storage, RAM drive, automatic
    /// logon, local accounts and their rights, certificates and firewall.
    /// </summary>
    [Guid("69D9F157-F651-4569-AAAB-8DA097114098")]
    [CompatiblePlatforms(PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows)]
    public partial class DeviceSecurityAdapter : IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        private const string USBSTOR_KEY = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\USBSTOR";
        private const string STORAGE_POLICIES_KEY = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\StorageDevicePolicies";
        private const string RAMDISK_KEY = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Ramdisk";

        public IExecutor AgentService { get; private set; }

        public DeviceSecurityAdapter(IExecutor agentService)
        {
            AgentService = agentService;
        }

        public bool IsAvailable()
        {
            return true;
        }

        public IModel Do(ICommand<IModelCommand> command)
        {
            if (command == null)
            {
                Logger.GetLogger(this).Error("The command passed in parameters is null");
                return new ModelError { MessageNumber = 8392706, Message = "The command passed in parameters is null" };
            }
            // The commands that change the device carry what to change.
            if (command.Model == null && (command is UsbCommand || command is RamDriveCommand || command is AutoLogonCommand
                                          || command is DeviceAccountCommand || command is DeployCertificateCommand))
            {
                Logger.GetLogger(this).Error("The model of {0} is null", command.GetType().Name);
                return new ModelError { MessageNumber = 8392708, Message = "The model of the command is null", MessageParams = new[] { command.GetType().Name } };
            }
            try
            {
                switch (command)
                {
                    case DeviceSecurityCommand _: return GetDeviceSecurity(command.RunForMonitoring);
                    case DeviceHealthCommand _: return GetDeviceHealth();
                    case UsbCommand usb: return SetValues(UsbStorageValues(usb.Model), usb.Model);
                    case RamDriveCommand ramDrive: return SetRamDrive(ramDrive.Model);
                    case AutoLogonCommand autoLogon: return SetAutoLogon(autoLogon.Model);
                    case DeviceAccountCommand account: return SetDeviceAccount(account.Model);
                    case InitAutoLogonCommand initAutoLogon: return GetAutoLogonAccount(initAutoLogon.Model);
                    case ListDeviceUserCommand _: return ListDeviceUsers();
                    case UsersRestrictionsCommand restrictions: return SetUsersRestrictions(restrictions.Model);
                    case DeployCertificateCommand certificate: return DeployCertificate(certificate.Model);
                    case FirewallCommand firewall: return ManageFirewall(firewall.Model);
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("Error while executing " + command.GetType().Name, ex);
                return new ModelError { MessageNumber = 8392707, Message = ex.Message, MessageParams = new[] { command.GetType().Name } };
            }
            Logger.GetLogger(this).Error("The command passed in parameters is not supported by DeviceSecurityAdapter");
            return new ModelError { MessageNumber = 8392705, Message = "The command passed in parameters is not supported by DeviceSecurityAdapter" };
        }

        /// <summary>
        /// A monitoring query logs to the monitoring logger, as SecurityProvider does.
        /// </summary>
        private IModel GetDeviceSecurity(bool runForMonitoring)
        {
            var provider = new SecurityProvider(runForMonitoring);
            return new DeviceSecurityModel
                   {
                       Firewall = provider.Firewall,
                       AutoUpdate = provider.AutoUpdate,
                       Antivirus = provider.Antivirus,
                       Antispyware = provider.Antispyware,
                       InternetSettings = provider.InternetSettings,
                       UACControl = provider.UserAccountControl,
                       WSCService = provider.WindowsSecurityCenterService
                   };
        }

        /// <summary>
        /// Free space of the fixed drives and CPU and memory loads (given by the agent's monitor
        /// adapter), in percent, and the status of the first disk that is not OK (or of the first
        /// disk) as "name|status".
        /// </summary>
        private IModel GetDeviceHealth()
        {
            var drives = DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady).ToList();
            var size = drives.Sum(x => x.TotalSize);
            var disks = UtilsWMI.GetWmiObject("Win32_DiskDrive") ?? new List<Dictionary<string, string>>();
            var disk = disks.FirstOrDefault(x => x.TryGetValue("Status", out var status) && status != "OK") ?? disks.FirstOrDefault();
            var cpu = AgentService.ExecuteCommand(new MonitorCpuCommand()).ResponseValue as IModelList<MonitorCpuModel>;
            var ram = AgentService.ExecuteCommand(new MonitorRamCommand()).ResponseValue as IModelList<MonitorRamModel>;
            return new DeviceHealthModel
                   {
                       AvailableFreeSpace = size > 0 ? drives.Sum(x => x.AvailableFreeSpace) * 100 / size : 0,
                       AverageCpuConsumption = (int)(cpu?.FirstOrDefault()?.UsedCpu ?? 0),
                       AverageRamConsumption = (int)(ram?.FirstOrDefault()?.UsedMemory ?? 0),
                       SmartStatus = disk == null ? null : disk["Name"] + "|" + disk["Status"]
                   };
        }

        /// <summary>
        /// USB mass storage: the USBSTOR driver starts on demand (3) or never (4), and the storage
        /// policy write-protects removable storage or not.
        /// </summary>
        private static IList<(string Key, string Name, object Value)> UsbStorageValues(UsbModel model)
        {
            return new List<(string, string, object)>
                   {
                       (USBSTOR_KEY, "Start", model.DisableUsbStorage ? 4 : 3),
                       (STORAGE_POLICIES_KEY, "WriteProtect", model.UsbStorageReadOnly ? 1 : 0)
                   };
        }

        /// <summary>
        /// The RAM disk driver reads its size (in bytes) and drive letter at its start, so they
        /// apply from the next boot.
        /// </summary>
        private IModel SetRamDrive(RamDriveModel model)
        {
            if (Registry.GetValue(RAMDISK_KEY, "Start", null) == null)
            {
                return new ModelError { MessageNumber = 8392709, Message = "The RAM disk driver is not installed" };
            }
            SetValues(new List<(string, string, object)>
                      {
                          (RAMDISK_KEY + @"\Parameters", "DiskSize", model.DiskSize),
                          (RAMDISK_KEY + @"\Parameters", "DriveLetter", model.DriveLetter)
                      }, model);
            model.Success = true;
            return model;
        }

        /// <summary>
        /// Writes each value under its key (a DWORD for an int, a string otherwise) and answers the
        /// model.
        /// </summary>
        private IModel SetValues(IEnumerable<(string Key, string Name, object Value)> values, IModel model)
        {
            foreach (var value in values)
            {
                Logger.GetLogger(this).Info("Set {0}\\{1}", value.Key, value.Name);
                Registry.SetValue(value.Key, value.Name, value.Value);
            }
            return model;
        }

        /// <summary>
        /// Downloads the certificate file into the agent's folder and adds each certificate it
        /// holds to the machine's stores: one with its private key to the personal store, a
        /// self-signed one to the trusted roots, any other to the intermediate authorities.
        /// </summary>
        private IModel DeployCertificate(DeployCertificateModel model)
        {
            model.TargetPath = Path.Combine(string.IsNullOrEmpty(model.TargetPath) ? AgentService.AgentConfiguration.LocalFolderPath : model.TargetPath, model.Name);
            var download = AgentService.AdapterTransfer.DownloadFile(model);
            if (download is IModelError)
            {
                return download;
            }
            var certificates = new X509Certificate2Collection();
            certificates.Import(model.TargetPath, null, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            foreach (var certificate in certificates)
            {
                var storeName = certificate.HasPrivateKey ? StoreName.My : certificate.Subject == certificate.Issuer ? StoreName.Root : StoreName.CertificateAuthority;
                using (var store = new X509Store(storeName, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(certificate);
                }
                Logger.GetLogger(this).Info("Certificate {0} added to the {1} store", certificate.Subject, storeName);
            }
            return model;
        }
    }
}
