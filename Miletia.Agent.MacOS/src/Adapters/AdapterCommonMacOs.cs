/*
 * Builds the macOS identity record the agent reports: hostname, hardware UUID, network cards,
 * hardware serial, disk drives and computer details. Each value comes from a shell pipeline run
 * through AgentService.ExecuteCommand as a LaunchCmdCommand. The LaunchCmdModel response holds
 * output lines as byte arrays, decoded with the reported code page or with UTF-8. GenerateIdentity
 * calls the helpers in turn, and the serial read by GetMotherboard is passed into GetComputer to
 * look up a model name. Most helpers leave their field null when the command gives no usable
 * output.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Miletia.Agent.MacOS.SystemProfilerModels;
using Miletia.Agent.Unix.Adapters;
using Miletia.Common.Agent;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Models;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Utils;
using Miletia.Toolkit.Logging;

namespace Miletia.Agent.MacOS.Adapters
{
    /// <summary>
    /// Reuses the Unix adapter's command plumbing and replaces identity generation and the unique
    /// GUID with macOS system_profiler and ioreg queries.
    /// </summary>
    public class AdapterCommonMacOs : AdapterCommonUnix
    {
        public AdapterCommonMacOs(IExecutor executor)
            : base(executor)
        {
        }

        /// <inheritdoc />
        public override IModel GenerateIdentity(IModelCommand model)
        {
            // Read once so the same serial fills Motherboard and drives the model lookup in
            // GetComputer.
            var motherboard = this.GetMotherboard();

            // Bios and PreviousAgentVersion are always sent as null on this platform.
            return new IdentityModel
            {
                Hostname = this.GetHostname(),
                SecurityIdentifier = this.GetUniqueGuid(),
                NetworkCards = this.GetNetworkCards(),
                Motherboard = motherboard,
                Bios = null,
                DiskDrives = this.GetDiskDrives(),
                Computer = this.GetComputer(motherboard),
                PreviousAgentVersion = null
            };
        }

        /// <summary>
        /// awk rebuilds the "Computer Name" line from its third field on, putting a space before
        /// each field. For example, "Computer Name: Office Mac" becomes " Office Mac", and the Trim
        /// below turns that into "Office Mac".
        /// </summary>
        private string GetHostname()
        {
            string result = null;
            var command = new LaunchCmdCommand
            {
                Model = new LaunchCmdModel
                {
                    Path = "system_profiler SPSoftwareDataType | awk '/Computer Name/ {a=\\\"\\\";for (i=3;i<=NF;i++){a=a\\\" \\\"$i}print a}'"
                }
            };

            var response = this.AgentService.ExecuteCommand(command).ResponseValue as LaunchCmdModel;

            // Only the first output line is used; with no output the hostname stays null.
            if (response != null && response.Output.Count > 0)
            {
                result = Encoding.GetEncoding(response.EncodingCodePage).GetString(response.Output[0]).Trim();
                Logger.GetLogger(this).Debug("Found hostname: " + result);
            }

            return result;
        }

        /// <summary>
        /// awk prints the third field of each line containing "UUID", such as the value after
        /// "Hardware UUID:". Only the first such line is parsed.
        /// </summary>
        protected override Guid GetUniqueGuid()
        {
            var guid = Guid.Empty;
            var command = new LaunchCmdCommand
            {
                Model = new LaunchCmdModel
                {
                    Path = "system_profiler SPHardwareDataType | awk '/UUID/ { print $3; }'"
                }
            };

            var response = this.AgentService.ExecuteCommand(command).ResponseValue as LaunchCmdModel;

            if (response != null && response.Output.Count > 0)
            {
                var uuid = Encoding.GetEncoding(response.EncodingCodePage).GetString(response.Output[0]);
                Logger.GetLogger(this).Debug("Found uuid: " + uuid);
                // On failure TryParse sets guid to Guid.Empty, so the identity is sent with an
                // empty GUID instead of failing.
                if (!Guid.TryParse(uuid, out guid))
                {
                    Logger.GetLogger(this).Warn("impossible to parse guid from uuid, send AgentIdentifier empty");
                }
            }

            return guid;
        }

        /// <summary>
        /// Lists Ethernet-class interfaces that ioreg reports, matched by BSD name against the .NET
        /// interface list. Each entry carries its MAC address and, when the interface is up, its
        /// first IPv4 and first IPv6 address.
        /// </summary>
        private NetworkCard[] GetNetworkCards()
        {
            IList<NetworkCard> cards = new List<NetworkCard>();

            var command = new LaunchCmdCommand
            {
                Model = new LaunchCmdModel
                {
                    Path = "ioreg -c IOEthernetInterface | grep 'BSD Name' | awk '{print $NF}'"
                }
            };

            var response = this.AgentService.ExecuteCommand(command).ResponseValue as LaunchCmdModel;
            // ioreg prints each BSD name in double quotes, so every byte 34 (ASCII '"') is removed
            // before the names are compared. When the response is not a LaunchCmdModel, names is
            // null and the filter below keeps no interface.
            var names = response?.Output.Select(x => Encoding.UTF8.GetString(x.Where(b => b != 34 ).ToArray())).ToArray();

            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces().Where(x => names != null && names.Contains(x.Name)))
            {
                if (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    // Interfaces without a hardware address, which give an empty string here, are
                    // skipped entirely.
                    var physicalAddress = ni.GetPhysicalAddress()?.ToString();

                    if (!string.IsNullOrWhiteSpace(physicalAddress))
                    {
                        var card = new NetworkCard
                        {
                            MacAddress = NetworkTools.MacAddress(ni.GetPhysicalAddress()),
                            Name = ni.Name
                        };

                        // Down interfaces are still added, but only with MAC address and name.
                        if (ni.OperationalStatus == OperationalStatus.Up)
                        {
                            var properties = ni.GetIPProperties();

                            if (properties?.UnicastAddresses != null)
                            {
                                foreach (IPAddress address in properties.UnicastAddresses.Select(x => x.Address))
                                {
                                    // The emptiness checks keep only the first address of each
                                    // family; later ones are ignored.
                                    if (address.AddressFamily == AddressFamily.InterNetwork &&
                                        string.IsNullOrWhiteSpace(card.IPv4Address))
                                    {
                                        card.IPv4Address = address.ToString();
                                    }
                                    else if (address.AddressFamily == AddressFamily.InterNetworkV6 &&
                                             string.IsNullOrWhiteSpace(card.IPv6Address))
                                    {
                                        card.IPv6Address = address.ToString();
                                    }
                                }
                            }
                        }

                        cards.Add(card);
                    }
                }
            }

            // No matching cards gives null rather than an empty array.
            return cards.Count <= 0 ? null : cards.ToArray();
        }

        /// <summary>
        /// Returns the hardware serial number, not a board identifier. awk prints the fourth field
        /// of lines containing "Serial". For example, "Serial Number (system): ABC123" splits into
        /// Serial, Number, (system): and ABC123, giving ABC123.
        /// </summary>
        private string GetMotherboard()
        {
            string result = null;
            var command = new LaunchCmdCommand
            {
                Model = new LaunchCmdModel
                {
                    Path = "system_profiler SPHardwareDataType | awk '/Serial/ {print $4}'"
                }
            };

            var response = this.AgentService.ExecuteCommand(command).ResponseValue as LaunchCmdModel;

            if (response != null && response.Output.Count > 0)
            {
                // The decoded value is not trimmed; the text is used exactly as the command
                // returns it.
                result = Encoding.GetEncoding(response.EncodingCodePage).GetString(response.Output[0]);
                Logger.GetLogger(this).Debug("Found motherboard: " + result);
            }

            return result;
        }

        /// <summary>
        /// Runs two queries. The first collects optical drive names, and the second lists Serial
        /// ATA devices minus those names. The result stays null when the SATA query produces no
        /// output.
        /// </summary>
        private DiskDrive[] GetDiskDrives()
        {
            DiskDrive[] result = null;

            // Get all optical drive names to filter them from the serial ATA result.
            // (The SPSerialATAData command does not seam to allow to exclude optical drives.)
            IList<string> opticalDriveNames = new List<string>();
            {
                var command = new LaunchCmdCommand
                {
                    Model = new LaunchCmdModel
                    {
                        Path = "system_profiler SPDiscBurningDataType -json | grep '_name'"
                    }
                };

                var response = this.AgentService.ExecuteCommand(command).ResponseValue as LaunchCmdModel;

                if (response != null)
                {
                    foreach (var responseLine in response.Output)
                    {
                        // Captures the text between the quotes after the colon. For example,
                        // "_name" : "DVD Drive", gives DVD Drive. Lines that do not match are
                        // ignored.
                        var match = Regex.Match(Encoding.UTF8.GetString(responseLine), ":\\s+\"(?<Name>[^\"]*)");

                        if (match.Success)
                        {
                            opticalDriveNames.Add(match.Groups["Name"].Value);
                        }
                    }
                }
            }
            
            {
                var command = new LaunchCmdCommand
                {
                    Model = new LaunchCmdModel
                    {
                        Path = "system_profiler SPSerialATADataType -json"
                    }
                };

                var response = this.AgentService.ExecuteCommand(command).ResponseValue as LaunchCmdModel;

                if (response != null && response.Output.Count > 0)
                {
                    string lines = null;
                    // Concatenates every output line with no separator into one JSON text. The
                    // null seed acts as an empty string on the first concatenation.
                    lines = response?.Output.Aggregate(lines, (current, line) => current + Encoding.UTF8.GetString(line)).Trim();

                    var systemProfiler = JsonConvert.DeserializeObject<SystemProfiler>(lines);

                    // SelectMany flattens the Items of every controller entry. A device named like
                    // an optical drive is dropped, so the array may be empty but not null here.
                    result = systemProfiler.SPSerialATADataType.SelectMany(x => x.Items)
                        .Where(x => !opticalDriveNames.Contains(x.Name))
                        .Select(x => new DiskDrive {Model = x.DeviceModel, SerialNumber = x.DeviceSerial}).ToArray();

                    Logger.GetLogger(this).Debug(string.Format("Found {0} disk drives", result.Length));
                }
            }

            return result;
        }

        /// <summary>
        /// Fills operating system, manufacturer and model from three independent queries. Each
        /// leaves its property unset when its command returns nothing. The serial may then override
        /// Model.
        /// </summary>
        private Computer GetComputer(string serial)
        {
            var ret = new Computer();

            {
                var command = new LaunchCmdCommand
                {
                    Model = new LaunchCmdModel
                    {
                        Path = "(sw_vers -productName ; sw_vers -productVersion) | tr '\n' ' '"
                    }
                };

                var response = this.AgentService.ExecuteCommand(command).ResponseValue as LaunchCmdModel;

                if (response != null && response.Output.Count > 0)
                {
                    ret.OperatingSystem = Encoding.GetEncoding(response.EncodingCodePage).GetString(response.Output[0]);
                    Logger.GetLogger(this).Debug($"Found operating system: {ret.OperatingSystem}");
                }
            }

            {
                var command = new LaunchCmdCommand
                {
                    Model = new LaunchCmdModel
                    {
                        Path = "ioreg -c IOPlatformExpertDevice -d 2 | grep 'manufacturer'"
                    }
                };

                var response = this.AgentService.ExecuteCommand(command).ResponseValue as LaunchCmdModel;

                if (response != null && response.Output.Count > 0)
                {
                    var result = Encoding.GetEncoding(response.EncodingCodePage).GetString(response.Output[0]);
                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        // Takes the text between <" and "> on the first manufacturer line. For
                        // example, "manufacturer" = <"Vendor"> gives Vendor.
                        var match = Regex.Match(result, "<\"(?<Manufacturer>[^\"]*)\">");

                        if (match.Success)
                        {
                            ret.Manufacturer = match.Groups["Manufacturer"].Value;
                        }
                    }

                    // Logged even when the pattern did not match, in which case Manufacturer is
                    // still unset.
                    Logger.GetLogger(this).Debug($"Found manufacturer: {ret.Manufacturer}");
                }
            }

            {
                var command = new LaunchCmdCommand
                {
                    Model = new LaunchCmdModel
                    {
                        Path = "system_profiler SPHardwareDataType | awk '/Model Identifier/ {print $3}'"
                    }
                };

                var response = this.AgentService.ExecuteCommand(command).ResponseValue as LaunchCmdModel;

                if (response != null && response.Output.Count > 0)
                {
                    ret.Model = Encoding.GetEncoding(response.EncodingCodePage).GetString(response.Output[0]);
                    Logger.GetLogger(this).Debug($"Found model: {ret.Model}");
                }
            }

            if (!string.IsNullOrWhiteSpace(serial))
            {
                // Keeps the last four characters, or the whole serial if it is shorter. For
                // example, ABC123 gives C123, and XY stays XY.
                var serialSuffix = serial.Substring(Math.Max(0, serial.Length - 4));

                // Only a purely alphanumeric suffix is inserted into the shell command line;
                // anything else skips the lookup.
                if (Regex.IsMatch(serialSuffix, "^[A-Za-z0-9]+$"))
                {
                    // curl fetches the product page silently, and sed replaces each line
                    // containing a configCode element with that element's content.
                    var modelPath = "curl -s https://support-sp.apple.com/sp/product?cc="
                        + serialSuffix
                        + " | sed 's|.*<configCode>\\(.*\\)</configCode>.*|\\1|'";

                    var commandModel = new LaunchCmdCommand
                    {
                        Model = new LaunchCmdModel
                        {
                            Path = modelPath
                        }
                    };

                    var modelResponse = this.AgentService.ExecuteCommand(commandModel).ResponseValue as LaunchCmdModel;
                    string model = null;
                    // Trim runs on the result of the Aggregate; output with no lines yields
                    // null, which is kept as null.
                    model = modelResponse?.Output.Aggregate(model, (current, line) => current + Encoding.UTF8.GetString(line))?.Trim();
                    // The lookup result replaces the Model Identifier only when it is non-blank. A
                    // failed or empty lookup keeps the identifier read earlier.
                    if (!string.IsNullOrWhiteSpace(model))
                    {
                        ret.Model = model;
                    }
                }
            }

            return ret;
        }
    }
}
