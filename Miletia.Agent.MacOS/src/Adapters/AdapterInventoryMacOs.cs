/*
 * Collects macOS inventory by running shell commands through AgentService.ExecuteCommand and
 * parsing their text output into model objects. Each command's Output is a list of byte arrays,
 * usually joined into one UTF-8 string and trimmed. Network data combines the hardware-port
 * listing from networksetup with .NET NetworkInterface properties. OS, processor, board and
 * computer-system data come from sw_vers, getconf, sysctl and system_profiler. Most collectors
 * catch any exception, log it and return whatever fields were filled before it, and categories not
 * collected here return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Miletia.Agent.Unix.Adapters;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Models;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Plugin;
using Miletia.Common.Utils;
using Miletia.Toolkit.Logging;

namespace Miletia.Agent.MacOS.Adapters
{
  public class AdapterInventoryMacOs : AdapterInventoryUnix
  {
    public AdapterInventoryMacOs(IExecutor executor)
      : base(executor)
    {
    }

    /// <summary>
    /// Installed software is not inventoried here; callers receive null rather than an empty model.
    /// </summary>
    public override IModel InstalledSoftwareInformations(IModelCommand modelCommand = null) => null;

    public override IModel NetworkInformations(IModelCommand modelCommand = null)
    {
      Logger.GetLogger(this).Debug("Start NetworkInformations()");
      IModelList<NetworkInterfaceModel> networkInterfaces = new NetworkInterfacesModel();
      IList<string> physicalInterfaceNames = new List<string>();
      IList<string> hashCompatibleInterfaceNames = new List<string>();
      // The Aggregate seed is null, and null + string yields the string in C#, so hardwarePorts
      // stays null only when there is no response or Output is empty.
      string hardwarePorts = ((LaunchCmdModel) AgentService.ExecuteCommand(new LaunchCmdCommand()
      {
        Model = new LaunchCmdModel() { Path = "networksetup -listallhardwareports" }
      }).ResponseValue)?.Output.Aggregate<byte[], string>(null, (current, line) => current + Encoding.UTF8.GetString(line));
      if (hardwarePorts != null)
      {
        // '.' does not match line breaks here, so a match needs the Type, Device and Ethernet
        // Address fields adjacent in the joined text. Device names must be letters then digits
        // (for example en0), and the MAC must be lowercase hex with colons. Ports lacking an
        // Ethernet Address line never match and are left out of both name lists.
        foreach (Match match in Regex.Matches(hardwarePorts, "Hardware Port: (?<Type>.*?)Device: (?<InterfaceName>[a-z]+[0-9]+)Ethernet Address: (?<MacAddress>[a-f0-9:]+)"))
        {
          string interfaceName = match.Groups["InterfaceName"].Value;
          string portType = match.Groups["Type"].Value;
          string macAddress = match.Groups["MacAddress"].Value;
          // Only Ethernet and Wi-Fi ports are marked hash-compatible, while every matched port
          // counts as physical.
          if (portType == "Ethernet" || portType == "Wi-Fi")
            hashCompatibleInterfaceNames.Add(interfaceName);
          physicalInterfaceNames.Add(interfaceName);
        }
      }
      foreach (System.Net.NetworkInformation.NetworkInterface networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
      {
        PhysicalAddress physicalAddress = networkInterface.GetPhysicalAddress();
        NetworkInterfaceModel networkInterfaceModel = new NetworkInterfaceModel()
        {
          Hostname = Dns.GetHostName(),
          SettingId = networkInterface.Id,
          MacAddress = string.Join<string>(":", physicalAddress.GetAddressBytes().Select<byte, string>(x => x.ToString("X2"))),
          AdapterName = networkInterface.Description,
          IpStatus = networkInterface.OperationalStatus.ToString(),
          IsPhysicalInterface = physicalInterfaceNames.Contains(networkInterface.Description),
          IsHashCompatible = hashCompatibleInterfaceNames.Contains(networkInterface.Description),
          RemovableInterface = false,
          IsVirtualInterface = false
        };
        // Speed, DNS, gateway and address fields are filled only for interfaces that are up;
        // others keep model defaults.
        if (networkInterface.OperationalStatus == OperationalStatus.Up)
        {
          networkInterfaceModel.Speed = NetworkTools.Speed(networkInterface.Speed);
          IPInterfaceProperties ipProperties = networkInterface.GetIPProperties();
          int dnsCount = 0;
          foreach (IPAddress dnsAddress in ipProperties.DnsAddresses)
          {
            // The address-family test admits only IPv4 servers. The first one goes to Dns and the
            // second to DnsSecondary. Later ones are counted but ignored.
            if (!dnsAddress.IsIPv6SiteLocal && dnsAddress.AddressFamily != AddressFamily.InterNetworkV6)
            {
              if (dnsCount == 0)
                networkInterfaceModel.Dns = NetworkTools.IPAddress(dnsAddress.GetAddressBytes());
              else if (dnsCount == 1)
                networkInterfaceModel.DnsSecondary = NetworkTools.IPAddress(dnsAddress.GetAddressBytes());
              ++dnsCount;
            }
          }
          // Each gateway overwrites the previous one, so the last listed gateway is kept.
          foreach (GatewayIPAddressInformation gatewayAddress in ipProperties.GatewayAddresses)
            networkInterfaceModel.Gateway = gatewayAddress.Address.ToString();
          foreach (UnicastIPAddressInformation unicastAddress in ipProperties.UnicastAddresses)
          {
            if (!unicastAddress.IPv4Mask.Equals(new System.Net.IPAddress(new byte[4])))
            {
              networkInterfaceModel.IpAddress = unicastAddress.Address.ToString();
              networkInterfaceModel.Netmask = unicastAddress.IPv4Mask.ToString();
              networkInterfaceModel.NetworkAddress = NetworkTools.GetNetworkAddress(networkInterfaceModel.IpAddress, networkInterfaceModel.Netmask);
            }
          }
          if (networkInterfaceModel.Dhcp)
            networkInterfaceModel.DnsAuto = !ipProperties.DhcpServerAddresses.Any<System.Net.IPAddress>();
        }
        networkInterfaces.Add(networkInterfaceModel);
      }
      return networkInterfaces;
    }

    public override IModel OperatingSystemInformations(IModelCommand modelCommand = null)
    {
      Logger.GetLogger(this).Debug("Start OperatingSystemSystemInformations()");
      OperatingSystemInformationsModel system = new OperatingSystemInformationsModel();
      try
      {
        // LONG_BIT prints the word size, for example "64". Here it only sets Is64Bits further
        // down.
        string longBit = ((LaunchCmdModel) AgentService.ExecuteCommand(new LaunchCmdCommand()
        {
          Model = new LaunchCmdModel() { Path = "getconf LONG_BIT" }
        }).ResponseValue)?.Output.Aggregate<byte[], string>(null, (current, line) => current + Encoding.UTF8.GetString(line))?.Trim();
        // tr turns the newline between product name and version into a space, so the trimmed
        // result is a single line such as "macOS X.Y".
        string osName = ((LaunchCmdModel) AgentService.ExecuteCommand(new LaunchCmdCommand()
        {
          Model = new LaunchCmdModel() { Path = "(sw_vers -productName ; sw_vers -productVersion) | tr '\n' ' '" }
        }).ResponseValue)?.Output.Aggregate<byte[], string>(null, (current, line) => current + Encoding.UTF8.GetString(line))?.Trim();
        system.OsName = osName;
        // awk prints every field from the third onward after "System Version", each with a leading
        // space. Trim then removes the first space, so "System Version: macOS X.Y (build)" becomes
        // "macOS X.Y (build)".
        LaunchCmdModel systemVersionResponse = (LaunchCmdModel) AgentService.ExecuteCommand(new LaunchCmdCommand()
        {
          Model = new LaunchCmdModel() { Path = "system_profiler SPSoftwareDataType | awk '/System Version/ {a=\\\"\\\";for (i=3;i<=NF;i++){a=a\\\" \\\"$i}print a}'" }
        }).ResponseValue;
        if (systemVersionResponse != null && systemVersionResponse.Output.Count > 0)
        {
          // Unlike the UTF-8 joins, this decodes only the first Output entry with the response's
          // own code page.
          system.OsAndSp = Encoding.GetEncoding(systemVersionResponse.EncodingCodePage).GetString(systemVersionResponse.Output[0]).Trim();
          Logger.GetLogger(this).Debug("Found operating system: " + system.OsAndSp);
        }
        if (!string.IsNullOrEmpty(longBit))
          system.Is64Bits = longBit.Contains("64");
        LaunchCmdModel computerNameResponse = (LaunchCmdModel) AgentService.ExecuteCommand(new LaunchCmdCommand()
        {
          Model = new LaunchCmdModel() { Path = "system_profiler SPSoftwareDataType | awk '/Computer Name/ {a=\\\"\\\";for (i=3;i<=NF;i++){a=a\\\" \\\"$i}print a}'" }
        }).ResponseValue;
        if (computerNameResponse != null && computerNameResponse.Output.Count > 0)
        {
          system.HostName = Encoding.GetEncoding(computerNameResponse.EncodingCodePage).GetString(computerNameResponse.Output[0]).Trim();
          // The fallback to Environment.MachineName applies only when system_profiler returned
          // output that trimmed to blank. With no output, HostName is left unset.
          if (string.IsNullOrWhiteSpace(system.HostName))
            system.HostName = Environment.MachineName;
        }
      }
      catch (Exception ex)
      {
        Logger.GetLogger(this).Error("Error while retrieving OS informations", ex);
      }
      return system;
    }

    public override IModel ProcessorInformations(IModelCommand modelCommand = null)
    {
      Logger.GetLogger(this).Debug("ProcessorInformations()");
      ProcessorModel processorModel = new ProcessorModel();
      try
      {
        LaunchCmdModel sysctlResponse = (LaunchCmdModel) AgentService.ExecuteCommand(new LaunchCmdCommand()
        {
          Model = new LaunchCmdModel() { Path = "(sysctl -a | grep machdep.cpu.vendor ; sysctl -a | grep machdep.cpu.core_count ; sysctl -a | grep machdep.cpu.brand_string )" }
        }).ResponseValue;
        // The three sysctl lines are split on ':' into a dictionary keyed by the sysctl names
        // looked up below. A missing key leaves that processor field unset.
        IDictionary<string, string> dictionary = ConsoleParser.Parse((sysctlResponse != null ? sysctlResponse.Output : null)!, ":");
        if (dictionary.ContainsKey("machdep.cpu.vendor"))
          processorModel.Manufacturer = dictionary["machdep.cpu.vendor"];
        if (dictionary.ContainsKey("machdep.cpu.core_count"))
          processorModel.Number = dictionary["machdep.cpu.core_count"];
        if (dictionary.ContainsKey("machdep.cpu.brand_string"))
          processorModel.Type = dictionary["machdep.cpu.brand_string"];
        // Here the seed is string.Empty, so an empty Output yields "" and Architecture becomes
        // "x". With "64" the trace gives Architecture "x64".
        string longBit = ((LaunchCmdModel) AgentService.ExecuteCommand(new LaunchCmdCommand()
        {
          Model = new LaunchCmdModel() { Path = "getconf LONG_BIT" }
        }).ResponseValue)?.Output.Aggregate<byte[], string>(string.Empty, (current, line) => current + Encoding.UTF8.GetString(line))?.Trim();
        processorModel.Architecture = "x" + longBit;
        LaunchCmdModel processorNameResponse = (LaunchCmdModel) AgentService.ExecuteCommand(new LaunchCmdCommand()
        {
          Model = new LaunchCmdModel() { Path = "system_profiler SPHardwareDataType | grep 'Processor Name' | sed 's/^[ \t]*//' | cut -f 3- -d\\ " }
        }).ResponseValue;
        processorModel.Name = processorNameResponse?.Output.Aggregate<byte[], string>(null, (current, line) => current + Encoding.UTF8.GetString(line))?.Trim();
        LaunchCmdModel processorSpeedResponse = (LaunchCmdModel) AgentService.ExecuteCommand(new LaunchCmdCommand()
        {
          Model = new LaunchCmdModel() { Path = "system_profiler SPHardwareDataType | grep 'Processor Speed' | sed 's/^[ \t]*//' | cut -f 3- -d\\ | sed 's/,/./'" }
        }).ResponseValue;
        processorModel.CpuSpeed = processorSpeedResponse?.Output.Aggregate<byte[], string>(null, (current, line) => current + Encoding.UTF8.GetString(line))?.Trim();
      }
      catch (Exception ex)
      {
        Logger.GetLogger(this).Error("Error while retrieving processor informations", ex);
      }
      Logger.GetLogger(this).Debug("return ProcessorInformations()");
      return processorModel;
    }

    public override IModel QuickFixEngineeringInformations(IModelCommand modelCommand = null) => null;

    protected override IModelList<HardwareModel> CdromInformations() => null;

    protected override IModelList<HardwareModel> ControllerInformations() => null;

    protected override IModelList<HardwareModel> GetBaseBoard()
    {
      Logger.GetLogger(this).Debug("GetBaseBoard()");
      IModelList<HardwareModel> list = new ModelList<HardwareModel>();
      BaseBoardModel baseBoardModel = new BaseBoardModel();
      // The manufacturer is fixed rather than queried. It is set before the try, although it is
      // returned only if the model is added to the list.
      baseBoardModel.Manufacturer = "Apple";
      try
      {
        LaunchCmdModel serialResponse = (LaunchCmdModel) AgentService.ExecuteCommand(new LaunchCmdCommand()
        {
          Model = new LaunchCmdModel() { Path = "system_profiler SPHardwareDataType | awk '/Serial/ {print $4}'" }
        }).ResponseValue;
        baseBoardModel.SerialNumber = serialResponse?.Output.Aggregate<byte[], string>(null, (current, line) => current + Encoding.UTF8.GetString(line))?.Trim();
        LaunchCmdModel modelResponse = (LaunchCmdModel) AgentService.ExecuteCommand(new LaunchCmdCommand()
        {
          Model = new LaunchCmdModel() { Path = "system_profiler SPHardwareDataType | awk '/Model Identifier/ {print $3}'" }
        }).ResponseValue;
        baseBoardModel.Model = modelResponse?.Output.Aggregate<byte[], string>(null, (current, line) => current + Encoding.UTF8.GetString(line))?.Trim();
        // The board is added only after both commands succeed. An exception returns an empty list
        // instead.
        list.Add(baseBoardModel);
      }
      catch (Exception ex)
      {
        Logger.GetLogger(this).Error("Error while retrieving baseboard informations", ex);
      }
      Logger.GetLogger(this).Debug("return GetBaseBoard()");
      return list;
    }

    protected override IModelList<HardwareModel> GetBiosInfo() => null;

    protected override Miletia.Common.Models.Inventory.ComputerSystemInformationsModel GetComputerSystem()
    {
      Miletia.Common.Models.Inventory.ComputerSystemInformationsModel system = new Miletia.Common.Models.Inventory.ComputerSystemInformationsModel();
      try
      {
        LaunchCmdModel serialResponse = (LaunchCmdModel) AgentService.ExecuteCommand(new LaunchCmdCommand()
        {
          Model = new LaunchCmdModel() { Path = "system_profiler SPHardwareDataType | awk '/Serial/ {print $4}'" }
        }).ResponseValue;
        string serial = serialResponse?.Output.Aggregate<byte[], string>(null, (current, line) => current + Encoding.UTF8.GetString(line))?.Trim();
        system.SerialNumber = serial;
        system.ManufacturerOnly = "Apple";
        // The lookup code is the serial's last four characters with anything not a letter or digit
        // removed, so "C02XK1ABJG5H" gives "JG5H". curl queries a web service, and sed keeps the
        // text between the configCode tags. If the serial is null or shorter than four characters,
        // an exception is raised, caught below and logged. SerialNumber and ManufacturerOnly are
        // already set by then, but ProductName is not.
        string productCommand = "curl -s https://support-sp.apple.com/sp/product?cc=" + new string(serial.Substring(serial.Length - 4).Where<char>(char.IsLetterOrDigit).ToArray<char>()) + " | sed 's|.*<configCode>\\(.*\\)</configCode>.*|\\1|'";
        LaunchCmdModel productResponse = (LaunchCmdModel) AgentService.ExecuteCommand(new LaunchCmdCommand()
        {
          Model = new LaunchCmdModel() { Path = productCommand }
        }).ResponseValue;
        system.ProductName = productResponse?.Output.Aggregate<byte[], string>(null, (current, line) => current + Encoding.UTF8.GetString(line))?.Trim();
      }
      catch (Exception ex)
      {
        Logger.GetLogger(this).Error("Error while retrieving computer informations", ex);
      }
      return system;
    }

    protected override IModelList<DiskDriveModel> GetDiskDrives() => null;

    protected override IModelList<HardwareModel> GetNetworkAdapters() => null;

    protected override string GetSmartStatus(string diskName) => null;

    protected override IModelList<HardwareModel> MemoryInformations() => null;

    protected override IModelList<HardwareModel> ModemInformations() => null;

    protected override IModelList<HardwareModel> SoundInformations() => null;

    protected override IModelList<HardwareModel> VideoInformations() => null;
  }
}
