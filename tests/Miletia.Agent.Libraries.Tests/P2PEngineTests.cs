using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Miletia.Common.Models.Common;
using Miletia.Common.P2P;
using Miletia.Common.Utils;
using Xunit;

namespace Miletia.Agent.Libraries.Tests
{
    public class P2PEngineTests
    {
        [Fact]
        public void AChunkOneAgentHasWrittenIsSentToTheOtherAndOneNobodyHasIsNot()
        {
            string file = Guid.NewGuid().ToString();
            var model = new DownloadModel { TargetPath = Path.Combine("target", file), Hash = "hash-of-the-file" };
            byte[] content = new byte[1500000];
            new Random(28).NextBytes(content);
            string folderA = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "p2p-" + Guid.NewGuid())).FullName;
            string folderB = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "p2p-" + Guid.NewGuid())).FullName;
            File.WriteAllBytes(Path.Combine(folderB, file), content);

            int port;
            using (var probe = new UdpClient(0))
            {
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
            // Two agents of the loopback network.
            var broadcast = IPAddress.Parse("127.255.255.255");
            var a = new P2PEngine(port, folderA, IPAddress.Loopback, broadcast);
            var b = new P2PEngine(port, folderB, IPAddress.Parse("127.0.0.2"), broadcast);
            a.Start();
            b.Start();
            try
            {
                // B asks first, as the downloader does, then gets the chunk from the manager and writes
                // it; the manager's range 0-1024000 holds both ends.
                Assert.Null(b.RequestAgents(model, 0, 1024000));
                byte[] chunk = content.Take(1024001).ToArray();
                b.SetChunkHistory(file + 0 + 1024000, new ChunkState { Writed = false, Checksum = chunk.GetThumbprint(HashAlgorithmType.Sha256) });
                b.SetChunkHistoryStatus(file + 0 + 1024000, true);

                Assert.Equal(chunk, a.RequestAgents(model, 0, 1024000));
                Assert.Null(a.RequestAgents(new DownloadModel { TargetPath = model.TargetPath, Hash = "hash-of-another-file" }, 0, 1024000));
            }
            finally
            {
                a.Stop();
                b.Stop();
                Directory.Delete(folderA, true);
                Directory.Delete(folderB, true);
            }
        }
    }
}
