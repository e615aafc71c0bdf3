using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Miletia.Adapter.Common;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Xunit;

namespace Miletia.Agent.Libraries.Tests
{
    [Collection("agent")]
    public class AdapterCommonTests
    {
        private readonly AgentFixture fixture;

        public AdapterCommonTests(AgentFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void TheFactoryBuildsTheConfiguredAdaptersAndTheCommandReachesTheOneItsGuidNames()
        {
            var adapters = AdapterFactory.GetInstance().GetLoadedAdapters(this.fixture.Executor);
            var command = new EchoCommand();

            var result = adapters[command.AdapterGuid].Do(command);

            Assert.Equal("echo:EchoCommand:True", result.Message);
            Assert.DoesNotContain(adapters.Values, a => a is XboxOnlyAdapter || a is AdapterCommon);
        }

        private IModel Download(string path, string name, string hash = null)
        {
            var command = new DownloadCommand
            {
                Model = new DownloadModel
                {
                    Path = path,
                    Name = name,
                    Hash = hash,
                    TargetPath = Path.Combine(this.fixture.Folder, "target", name),
                    ResourceGuid = Guid.NewGuid()
                }
            };
            return AdapterFactory.GetInstance().GetAdapterCommon(this.fixture.Executor).Do(command);
        }

        /// <summary>
        /// Serves the content once on a free loopback port and downloads it through the common adapter.
        /// </summary>
        private async Task<IModel> DownloadOverHttp(byte[] content, string name, string hash = null)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using (var http = new HttpListener())
            {
                http.Prefixes.Add($"http://127.0.0.1:{port}/");
                http.Start();
                Task serve = Task.Run(() =>
                {
                    var context = http.GetContext();
                    context.Response.ContentLength64 = content.Length;
                    context.Response.OutputStream.Write(content, 0, content.Length);
                    context.Response.Close();
                });

                var result = Download($"http://127.0.0.1:{port}/files/{name}", name, hash);
                await Task.WhenAny(serve, Task.Delay(TimeSpan.FromSeconds(10)));
                return result;
            }
        }

        [Fact]
        public async Task DownloadsByHttpFromTheGivenUrl()
        {
            byte[] content = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();

            var model = Assert.IsType<DownloadModel>(await DownloadOverHttp(content, "package.bin"));

            Assert.Equal(content, File.ReadAllBytes(model.TargetPath));
            Assert.Equal("package.bin", Path.GetFileName(model.TargetPath));
        }

        [Fact]
        public async Task AnHttpDownloadWhoseHashDiffersIsRefusedAndRemoved()
        {
            var error = Assert.IsType<ModelError>(await DownloadOverHttp(new byte[] { 9, 9, 9 }, "tampered.bin", new string('0', 64)));

            Assert.Equal(0x302004, error.MessageNumber);
            string folder = Path.Combine(this.fixture.Folder, "target");
            Assert.False(File.Exists(Path.Combine(folder, "tampered.bin")));
            Assert.DoesNotContain(Directory.GetFiles(folder), f => Guid.TryParse(Path.GetFileName(f), out _));
        }

        [Fact]
        public void DownloadsByFilePath()
        {
            string source = Path.Combine(this.fixture.Folder, "share", "tool.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(source));
            File.WriteAllBytes(source, new byte[] { 1, 2, 3, 4 });

            var result = Download("file:\\\\" + source, "tool.cfg");

            var model = Assert.IsType<DownloadModel>(result);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(model.TargetPath));
        }

        [Fact]
        public void AnUnknownSchemeIsRefused()
        {
            var result = Download("gopher://host/file.bin", "file.bin");

            var error = Assert.IsType<ModelError>(result);
            Assert.Equal(1052673, error.MessageNumber);
        }
    }
}
