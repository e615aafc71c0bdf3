using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using Microsoft.Win32;
using Miletia.Adapter.Common.Utils;
using Miletia.Common.Agent;
using Miletia.Common.Agent.Groups;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Windows;

namespace Miletia.Adapter.Windows.DeviceConfiguration
{
    /// <summary>
    /// The machine's settings: network, name, domain, environment, time, printers and the
    /// inventory tags.
    /// </summary>
    public partial class DeviceConfigurationAdapter
    {
        private const string ComputerSystem = "SELECT * FROM Win32_ComputerSystem";
        private const string TimeParameters = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\W32Time\Parameters";

        /// <summary>
        /// Calls the action on each WMI object the query selects (privileges enabled) and gives
        /// their number.
        /// </summary>
        private static int ForEachWmi(string query, Action<ManagementObject> action)
        {
            var scope = new ManagementScope(@"root\cimv2", new ConnectionOptions { EnablePrivileges = true });
            var count = 0;
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
            {
                foreach (ManagementObject item in searcher.Get())
                {
                    action(item);
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Calls the method on each WMI object the query selects, with the arguments given as name,
        /// value pairs; a return value other than 0 (done) or 1 (done, restart needed) throws.
        /// </summary>
        private static int InvokeWmi(string query, string method, params object[] arguments)
        {
            return ForEachWmi(query, item =>
            {
                var parameters = arguments.Length == 0 ? null : item.GetMethodParameters(method);
                for (var i = 0; i < arguments.Length; i += 2)
                    parameters[(string)arguments[i]] = arguments[i + 1];
                var code = Convert.ToUInt32(item.InvokeMethod(method, parameters, null)?["ReturnValue"]);
                if (code > 1)
                    throw new InvalidOperationException(string.Format("{0} failed, return value: {1}", method, code));
            });
        }

        /// <summary>
        /// Runs a Windows tool and throws when it does not end with 0.
        /// </summary>
        private static void Run(string fileName, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { CreateNoWindow = true, UseShellExecute = false }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(string.Format("{0} {1} ended with {2}", fileName, arguments, process.ExitCode));
            }
        }

        private static string WqlString(string value)
        {
            return "'" + value.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        }

        /// <summary>
        /// Sets each interface of the list by its setting id (DHCP, or the address, mask and
        /// gateway; automatic or given DNS servers); interfaces without IP are left. Answers the
        /// interfaces as they are then.
        /// </summary>
        private IModel ConfigurationNetwork(NetworkInterfacesModel model)
        {
            foreach (var nic in model ?? new NetworkInterfacesModel())
            {
                var query = "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE AND SettingID = " + WqlString(nic.SettingId ?? string.Empty);
                if (nic.Dhcp)
                {
                    InvokeWmi(query, "EnableDHCP");
                }
                else
                {
                    InvokeWmi(query, "EnableStatic", "IPAddress", new[] { nic.IpAddress }, "SubnetMask", new[] { nic.Netmask });
                    if (!string.IsNullOrEmpty(nic.Gateway))
                        InvokeWmi(query, "SetGateways", "DefaultIPGateway", new[] { nic.Gateway }, "GatewayCostMetric", new ushort[] { 1 });
                }
                var dns = new[] { nic.Dns, nic.DnsSecondary }.Where(server => !string.IsNullOrEmpty(server)).ToArray();
                InvokeWmi(query, "SetDNSServerSearchOrder", "DNSServerSearchOrder", nic.DnsAuto ? null : dns);
            }
            return GetNetworkInterfaces();
        }

        private static NetworkInterfacesModel GetNetworkInterfaces()
        {
            var result = new NetworkInterfacesModel();
            result.AddRange(UtilsWMI.GetNetworkAdapters().OfType<NetworkInterfaceModel>());
            return result;
        }

        /// <summary>
        /// Renames the computer, to the agent's MAC address without separators when UseMac is
        /// set; the name applies after a restart.
        /// </summary>
        private IModel ConfigurationHostname(ConfigurationHostnameModel model)
        {
            if (model == null)
                return new ConfigurationHostnameModel { Hostname = Environment.MachineName };
            if (model.UseMac)
                model.Hostname = (AgentService.AgentInfo.MacAddress ?? string.Empty).Replace(":", string.Empty).Replace("-", string.Empty);
            InvokeWmi(ComputerSystem, "Rename", "Name", model.Hostname);
            return model;
        }

        /// <summary>
        /// The JoinDomainOrWorkgroup arguments: a domain is joined with the account given, its
        /// computer account created (in the OU given); a workgroup by its name only.
        /// </summary>
        private static object[] JoinArguments(ConfigurationDomainModel model)
        {
            if (model.Action == JoinDomainType.Workgroup)
                return new object[] { "Name", model.Workgroup };
            const uint joinDomainCreateAccount = 0x1 | 0x2;
            return new object[] { "Name", model.Domain, "UserName", model.Username, "Password", model.Password, "AccountOU", string.IsNullOrEmpty(model.OU) ? null : model.OU, "FJoinOptions", joinDomainCreateAccount };
        }

        /// <summary>
        /// Joins the domain or the workgroup, leaving the current domain first with the account
        /// given; the change applies after a restart.
        /// </summary>
        private IModel ConfigurationDomain(ConfigurationDomainModel model)
        {
            var computer = UtilsWMI.GetWmiObject("Win32_ComputerSystem")?.FirstOrDefault() ?? new Dictionary<string, string>();
            var inDomain = computer.TryGetValue("PartOfDomain", out var partOfDomain) && partOfDomain == bool.TrueString;
            if (model == null)
                return inDomain
                    ? new ConfigurationDomainModel { Action = JoinDomainType.Domain, Domain = computer["Domain"] }
                    : new ConfigurationDomainModel { Action = JoinDomainType.Workgroup, Workgroup = computer.TryGetValue("Workgroup", out var workgroup) ? workgroup : null };
            if (inDomain)
                InvokeWmi(ComputerSystem, "UnjoinDomainOrWorkgroup", "UserName", model.Username, "Password", model.Password);
            InvokeWmi(ComputerSystem, "JoinDomainOrWorkgroup", JoinArguments(model));
            return model;
        }

        /// <summary>
        /// Sets the machine's variable; an empty value removes it.
        /// </summary>
        private static IModel ConfigurationEnvironmentVariable(ConfigurationEnvironmentVariablesModel model)
        {
            Environment.SetEnvironmentVariable(model.VariableName, model.VariablePath, EnvironmentVariableTarget.Machine);
            return model;
        }

        private static IModel ConfigurationTimeZone(ConfigurationTimeZoneModel model)
        {
            if (!string.IsNullOrEmpty(model?.CurrentTimeZone?.WindowsCode))
                Run("tzutil.exe", "/s \"" + model.CurrentTimeZone.WindowsCode + "\"");
            TimeZoneInfo.ClearCachedData();
            var zone = TimeZoneInfo.Local;
            var current = new TimeZoneModel { WindowsCode = zone.Id, Title = zone.Id, Display = zone.DisplayName, Utc = zone.BaseUtcOffset.TotalHours };
            UtilsWMI.SetTimeZoneDisplay(ref current);
            return new ConfigurationTimeZoneModel { CurrentTimeZone = current };
        }

        /// <summary>
        /// Sets the local time the model carries (DateTime ticks) and answers the time, zone and
        /// NTP settings in use.
        /// </summary>
        private static IModel ConfigurationSystemTime(ConfigurationSystemTimeModel model)
        {
            if (model != null && model.SystemTime > 0)
                InvokeWmi("SELECT * FROM Win32_OperatingSystem", "SetDateTime", "LocalDateTime", ManagementDateTimeConverter.ToDmtfDateTime(new DateTime(model.SystemTime)));
            TimeZoneInfo.ClearCachedData();
            var ntp = GetNtp();
            return new ConfigurationSystemTimeModel
            {
                SystemTime = DateTime.Now.Ticks,
                TimeZoneName = TimeZoneInfo.Local.Id,
                DaylightSaving = TimeZoneInfo.Local.SupportsDaylightSavingTime,
                NtpEnabled = ntp.NtpEnabled,
                NtpNames = (ntp.NtpNames ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
            };
        }

        private static IModel ConfigurationNtp(ConfigurationNTPModel model)
        {
            if (model == null)
                return GetNtp();
            Run("w32tm.exe", model.NtpEnabled
                ? "/config /manualpeerlist:\"" + model.NtpNames + "\" /syncfromflags:manual /update"
                : "/config /syncfromflags:NO /update");
            if (model.ForceSync)
                Run("w32tm.exe", "/resync");
            return model;
        }

        private static ConfigurationNTPModel GetNtp()
        {
            return new ConfigurationNTPModel
            {
                NtpEnabled = !string.Equals(Registry.GetValue(TimeParameters, "Type", "NoSync") as string, "NoSync", StringComparison.OrdinalIgnoreCase),
                NtpNames = Registry.GetValue(TimeParameters, "NtpServer", null) as string
            };
        }

        /// <summary>
        /// Adds (with its driver and port), deletes, renames or sets as default the printer named;
        /// answers with the printers then installed and the default one.
        /// </summary>
        private static IModel ConfigurationPrinter(ConfigurationPrinterModel model)
        {
            if (model != null)
            {
                var query = "SELECT * FROM Win32_Printer WHERE Name = " + WqlString(model.PrinterName);
                var found = 1;
                switch (model.Action)
                {
                    case PrinterActions.Add:
                        using (var printer = new ManagementClass("Win32_Printer").CreateInstance())
                        {
                            printer["DeviceID"] = model.PrinterName;
                            printer["DriverName"] = model.DriverName;
                            printer["PortName"] = model.PortName;
                            printer.Put();
                        }
                        break;
                    case PrinterActions.Delete:
                        found = ForEachWmi(query, printer => printer.Delete());
                        break;
                    case PrinterActions.Rename:
                        found = InvokeWmi(query, "RenamePrinter", "NewPrinterName", model.NewPrinterName);
                        break;
                    case PrinterActions.SetDefault:
                        found = InvokeWmi(query, "SetDefaultPrinter");
                        break;
                }
                if (found == 0)
                    return new ModelError { MessageNumber = 0x402004, Message = "No printer named " + model.PrinterName, MessageParams = new[] { model.PrinterName } };
            }
            var result = model ?? new ConfigurationPrinterModel();
            result.Printers = new List<ConfigurationPrinterModel>();
            foreach (var printer in UtilsWMI.GetWmiObject("Win32_Printer") ?? new List<Dictionary<string, string>>())
            {
                result.Printers.Add(new ConfigurationPrinterModel { PrinterName = printer["Name"], DriverName = printer["DriverName"], PortName = printer["PortName"] });
                if (printer["Default"] == bool.TrueString)
                    result.DefaultPrinter = printer["Name"];
            }
            return result;
        }

        /// <summary>
        /// Saves the tags and the automatic tags' commands the model carries, then runs those
        /// commands; without a model, answers the tags saved.
        /// </summary>
        private IModel ConfigurationTagInventory(ConfigurationTagInventoryModel model)
        {
            var configuration = AgentService.AgentConfiguration;
            CustomTags tags;
            if (model != null)
            {
                configuration.UpdateConfiguration(AgentConfigurationKey.Tags, new CustomTags
                {
                    Tag1 = model.Tag_1, Tag2 = model.Tag_2, Tag3 = model.Tag_3, Tag4 = model.Tag_4, Tag5 = model.Tag_5,
                    TagAuto1Cmd = model.TagAuto_1_Command, TagAuto2Cmd = model.TagAuto_2_Command, TagAuto3Cmd = model.TagAuto_3_Command,
                    TagAuto4Cmd = model.TagAuto_4_Command, TagAuto5Cmd = model.TagAuto_5_Command
                });
                tags = AgentService is IAgentService agentService ? TagUtils.RefreshTagsAuto(agentService) : configuration.RefreshTags();
            }
            else
            {
                tags = configuration.RefreshTags();
            }
            return new ConfigurationTagInventoryModel
            {
                Tag_1 = tags.Tag1, Tag_2 = tags.Tag2, Tag_3 = tags.Tag3, Tag_4 = tags.Tag4, Tag_5 = tags.Tag5,
                TagAuto_1 = tags.TagAuto1, TagAuto_1_Command = tags.TagAuto1Cmd,
                TagAuto_2 = tags.TagAuto2, TagAuto_2_Command = tags.TagAuto2Cmd,
                TagAuto_3 = tags.TagAuto3, TagAuto_3_Command = tags.TagAuto3Cmd,
                TagAuto_4 = tags.TagAuto4, TagAuto_4_Command = tags.TagAuto4Cmd,
                TagAuto_5 = tags.TagAuto5, TagAuto_5_Command = tags.TagAuto5Cmd
            };
        }
    }
}
