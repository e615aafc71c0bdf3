using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Miletia.Agent.Core;
using Miletia.Agent.Core.Adapters;
using Miletia.Agent.Core.Utils;
using Miletia.Agent.MacOS;
using Miletia.Common.Actions;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Inventory;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Models.Inventory;
using Xunit;

namespace Miletia.Agents.Tests
{
    public class MacOsAgentTests
    {
        private static readonly string MacTools = Path.Combine(AgentFolder.RepositoryRoot, "stubs", "macOS");

        [Fact]
        public void InventoryParsesSystemProfilerOutputIntoCpuModelAndDisks()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", MacTools + ":" + path);
            ProcessorModel processor;
            IdentityModel identity;
            NetworkInterfacesModel networks;
            try
            {
                var agent = (AgentService)AgentServiceMacOs.GetAgentService();
                // The processor as the manager's inventory request (AutoInventoryEngine) gets it.
                var answer = (GenerateInventoryModel)((AdapterCommonBase)agent.AdapterCommon).GenerateInventory(new GenerateInventoryModel { DoConfiguration = true, DoInventory = true });
                processor = answer.ExportInventoryModel.Commands.OfType<HardwareInformationCommand>().Single().Model.HardwareModelsList.OfType<ProcessorModel>().Single();
                networks = answer.ExportInventoryModel.Commands.OfType<NetworkInformationsCommand>().Single().Model;
                identity = (IdentityModel)((AdapterCommonBase)agent.AdapterCommon).GenerateIdentity((Miletia.Common.Models.IModelCommand)null);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }

            var cpuName = File.ReadLines("/proc/cpuinfo").First(l => l.StartsWith("model name")).Split(':')[1].Trim();
            Assert.Equal(cpuName, processor.Name);
            Assert.Equal(cpuName, processor.Type);
            Assert.Equal(Environment.ProcessorCount.ToString(), processor.Number);
            // The inventory's networks, which the manager keeps for its reports (Inventory.Networks).
            Assert.Contains(networks, x => !string.IsNullOrEmpty(x.IpAddress));
            Assert.False(string.IsNullOrWhiteSpace(identity.Computer.Model));
            Assert.NotEmpty(identity.DiskDrives);
            Assert.All(identity.DiskDrives, disk => Assert.False(string.IsNullOrEmpty(disk.Model)));
        }

        [Fact]
        public void IdentityKeepsTheModelIdentifierWhenTheModelLookupAnswersNothing()
        {
            // A Mac without network: the model lookup's curl prints nothing.
            var offline = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "offline-" + Guid.NewGuid())).FullName;
            File.WriteAllText(Path.Combine(offline, "curl"), "#!/bin/sh\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(offline, "curl")).WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", offline + ":" + MacTools + ":" + path);
            try
            {
                var agent = (AgentService)AgentServiceMacOs.GetAgentService();
                var identity = (IdentityModel)((AdapterCommonBase)agent.AdapterCommon).GenerateIdentity((Miletia.Common.Models.IModelCommand)null);
                Assert.False(string.IsNullOrWhiteSpace(identity.Computer.Model));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(offline, true);
            }
        }

        [Fact]
        public void FtpConnectionTestWithoutAFileNameAnswersASuccessModel()
        {
            // A server that takes any login and lists one file over a passive data connection.
            var control = new TcpListener(IPAddress.Loopback, 0);
            var data = new TcpListener(IPAddress.Loopback, 0);
            control.Start();
            data.Start();
            var dataPort = ((IPEndPoint)data.LocalEndpoint).Port;
            Task.Run(() =>
            {
                while (true)
                {
                    using (var client = control.AcceptTcpClient())
                    using (var reader = new StreamReader(client.GetStream()))
                    using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        try
                        {
                            writer.WriteLine("220 Ready");
                            for (string line; (line = reader.ReadLine()) != null;)
                            {
                                var verb = line.Split(' ')[0].ToUpperInvariant();
                                if (verb == "NLST" || verb == "LIST")
                                {
                                    writer.WriteLine("150 Opening data connection");
                                    using (var listing = data.AcceptTcpClient())
                                        listing.GetStream().Write(new byte[] { (byte)'a', 13, 10 }, 0, 3);
                                    writer.WriteLine("226 Transfer complete");
                                }
                                else
                                    writer.WriteLine(verb == "USER" ? "331 Password required" : verb == "PASS" ? "230 Logged in" : verb == "PWD" ? "257 \"/\" is current" : verb == "CWD" ? "250 OK"
                                        : verb == "PASV" ? $"227 Entering Passive Mode (127,0,0,1,{dataPort / 256},{dataPort % 256})" : "200 OK");
                            }
                        }
                        catch (IOException)
                        {
                            // The request's reachability probe, or its abort, closes the connection.
                        }
                    }
                }
            });
            try
            {
                // The class the macOS agent's device configuration (AdapterDeviceConfigurationBase) tests the update server with; no file asked.
                var answer = new FtpRequest("127.0.0.1", ((IPEndPoint)control.LocalEndpoint).Port, "miletia", "miletia").TestConnection("");

                var model = Assert.IsType<FtpUpdateModel>(answer);
                Assert.Equal(-1, model.MessageNumber);
                Assert.StartsWith("150 Opening data connection", model.Message);
            }
            finally
            {
                control.Stop();
                data.Stop();
            }
        }
    }
}
