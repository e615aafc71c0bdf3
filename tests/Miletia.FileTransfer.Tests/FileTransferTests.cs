using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Engine.Pulse;
using Miletia.FileTransfer.Download;
using Miletia.FileTransfer.Upload;
using Miletia.FileTransfer.Utils;
using Xunit;

namespace Miletia.FileTransfer.Tests
{
    /// <summary>
    /// The agent half as the agent uses it (a folder with Miletia.config, the dispatchers over a local
    /// HttpListener standing for the manager) and the server's file-extension rule.
    /// </summary>
    public class FileTransferTests : IDisposable
    {
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "miletia-ft-" + Guid.NewGuid().ToString("N"));
        private readonly TestExecutor executor;

        public FileTransferTests()
        {
            var localFolder = Path.Combine(folder, "Repository") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(localFolder);
            File.WriteAllText(Path.Combine(folder, "Miletia.config"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" +
                "<add key=\"Communication.Url\" value=\"https://manager.invalid/\" />" +
                "<add key=\"Miletia.Is.Enrolled\" value=\"false\" />" +
                "<add key=\"Miletia.Image.Version\" value=\"1.0\" />" +
                "<add key=\"Miletia.Pulse.Enabled\" value=\"false\" />" +
                "<add key=\"Miletia.Path.LocalFolder\" value=\"" + localFolder + "\" />" +
                "</appSettings></configuration>");
            Environment.CurrentDirectory = folder;
            executor = new TestExecutor(AgentConfiguration.LoadConfiguration());
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        [Fact]
        public async Task AManagerFileIsDownloadedInRangesAndLandsWhole()
        {
            var content = Enumerable.Range(0, 1100000).Select(i => (byte)(i * 7)).ToArray();
            var ranges = new List<string>();
            var target = Path.Combine(folder, "target", "package.bin");

            using (var http = StartListener(out var url))
            {
                var serve = Task.Run(() =>
                {
                    for (long sent = 0; sent < content.Length;)
                    {
                        var context = http.GetContext();
                        var range = context.Request.Headers["Range"];
                        ranges.Add(range);
                        var bounds = range.Substring("bytes=".Length).Split('-').Select(long.Parse).ToArray();
                        var length = (int)(bounds[1] - bounds[0] + 1);
                        context.Response.StatusCode = 206;
                        context.Response.AddHeader("Content-Range", $"bytes {bounds[0]}-{bounds[1]}/{content.Length}");
                        context.Response.ContentLength64 = length;
                        context.Response.OutputStream.Write(content, (int)bounds[0], length);
                        context.Response.Close();
                        sent = bounds[1] + 1;
                    }
                });

                var result = await Download(url + "download/5/0/12", target, content.Length, serve);

                Assert.IsType<DownloadModel>(result);
                Assert.Equal(content, File.ReadAllBytes(target));
                Assert.Equal(new[] { "bytes=0-0", "bytes=1-1024001", "bytes=1024002-1099999" }, ranges);
            }
        }

        [Fact]
        public async Task AFileDownloadedIntoAFolderLandsThereBesideTheFolderFiles()
        {
            var content = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            var target = Path.Combine(folder, "target") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "kept.txt"), "kept");

            using (var http = StartListener(out var url))
            {
                var serve = Task.Run(() =>
                {
                    var context = http.GetContext();
                    context.Response.ContentLength64 = content.Length;
                    context.Response.OutputStream.Write(content, 0, content.Length);
                    context.Response.Close();
                });

                var result = await Download(url + "Handler.ashx/download/5/0/12", target, content.Length, serve);

                Assert.IsType<DownloadModel>(result);
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(target, "package.bin")));
                Assert.True(File.Exists(Path.Combine(target, "kept.txt")));
            }
        }

        // Downloads package.bin (resource 12) from the address into the target through the
        // dispatcher, then waits for the listener to have served it.
        private async Task<object> Download(string path, string target, long size, Task serve)
        {
            var command = new DownloadCommand
            {
                Model = new DownloadModel
                {
                    Path = path, Name = "package.bin", TargetPath = target,
                    RessourceId = 12, Size = size, ResourceGuid = Guid.NewGuid()
                }
            };
            var result = new DownloadDispatcher(executor, null).Do(command);
            await Task.WhenAny(serve, Task.Delay(TimeSpan.FromSeconds(10)));
            return result;
        }

        [Fact]
        public void ADownloadByAnUnknownProtocolIsRefused()
        {
            var command = new DownloadCommand { Model = new DownloadModel { Path = "gopher://files/package.bin", Name = "package.bin", ResourceGuid = Guid.NewGuid() } };

            var error = Assert.IsType<ModelError>(new DownloadDispatcher(executor, null).Do(command));

            Assert.Equal((int)ModelError.ErrorEnum.AdapterProtocolError, error.MessageNumber);
        }

        [Fact]
        public async Task AResumableUploadCreatesTheUploadThenSendsTheFile()
        {
            var source = Path.Combine(folder, "report.log");
            var content = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(source, content);
            var uploadId = Guid.NewGuid();
            byte[] received = null;
            string createLength = null;

            using (var http = StartListener(out var url))
            {
                var serve = Task.Run(() =>
                {
                    var create = http.GetContext();
                    createLength = create.Request.Headers["X-Upload-Content-Length"];
                    create.Response.AddHeader("Location", url + "upload/?upload_id=" + uploadId);
                    create.Response.Close();

                    var chunk = http.GetContext();
                    using (var body = new MemoryStream())
                    {
                        chunk.Request.InputStream.CopyTo(body);
                        received = body.ToArray();
                    }
                    chunk.Response.StatusCode = 201;
                    chunk.Response.Close();
                });

                var model = new UploadModel { Path = url + "upload/?resumable=1&commandguid=" + Guid.NewGuid(), TargetPath = source };
                var result = new UploadDispatcher(executor).Do(model);
                await Task.WhenAny(serve, Task.Delay(TimeSpan.FromSeconds(10)));

                Assert.Same(model, result);
                Assert.Equal("5000", createLength);
                Assert.Equal(content, received);
                Assert.Equal(uploadId, model.ResourceGuid);
            }
        }

        [Fact]
        public void OnlyTheSecureExtensionsAreAcceptedForServedFiles()
        {
            Assert.True(FileTransferUtils.CheckFileExtension("setup.MSI", out var allowed));
            Assert.False(FileTransferUtils.CheckFileExtension("payload.exe", out _));
            Assert.Equal(".zip, .msi", allowed);
        }

        private static HttpListener StartListener(out string url)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            url = $"http://127.0.0.1:{port}/";
            var http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            return http;
        }
    }

    /// <summary>
    /// The host side the dispatchers are given; only the configuration and agent state are used.
    /// </summary>
    public class TestExecutor : IExecutor
    {
        public TestExecutor(IAgentConfiguration configuration)
        {
            AgentConfiguration = configuration;
        }

        public IAgentConfiguration AgentConfiguration { get; }

        public AgentInfo AgentInfo { get; } = new AgentInfo();

        public IPulseEngine AgentPulseEngine => null;

        public IAdapterTransfer AdapterTransfer => null;

        public bool CanReboot { get; set; }

        public CommandResponse ExecuteCommand(ICommand<IModelCommand> command) => throw new NotSupportedException();

        public void SendCommandResponse(CommandResponse commandResponse) => throw new NotSupportedException();

        public void SendCommandResponseMonitoring(CommandResponse commandResponse) => throw new NotSupportedException();

        public void AddMonitorRuleResponseTask(Miletia.Common.Monitoring.MonitorRule monitorRule) => throw new NotSupportedException();

        public void RefreshManagerCommunication() => throw new NotSupportedException();
    }
}
