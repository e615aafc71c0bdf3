using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using Miletia.VncSecureEngine;
using Miletia.Tests;
using WebSocketSharp;
using Xunit;

namespace Miletia.Server.Engines.Tests
{
    [Collection("Engines database")]
    public class VncSecureEngineTests
    {
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Write(SslStream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// The agent's side: TLS to the agent port, then its repeater ID and its RFB protocol line.
        /// </summary>
        private static SslStream ConnectAgent(TcpClient agent, string repeaterId, string protocol)
        {
            var agentStream = new SslStream(agent.GetStream(), false, (s, c, ch, e) => true);
            agentStream.AuthenticateAsClient("localhost", null, SslProtocols.Tls12, false);
            var id = Encoding.ASCII.GetBytes("ID:" + repeaterId);
            Write(agentStream, new[] { (byte)id.Length }.Concat(id).ToArray());
            Write(agentStream, Encoding.ASCII.GetBytes(protocol));
            return agentStream;
        }

        /// <summary>
        /// The viewer's side: a websocket that gets the engine's greeting and then sends the repeater
        /// ID; what it receives next (and "closed" when the engine closes it) goes to received.
        /// </summary>
        private static WebSocket ConnectViewer(int viewerPort, string repeaterId, BlockingCollection<string> received)
        {
            var viewer = new WebSocket($"wss://localhost:{viewerPort}/", "binary");
            viewer.SslConfiguration.ServerCertificateValidationCallback = (s, c, ch, e) => true;
            viewer.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            viewer.OnMessage += (s, e) => received.Add(Encoding.ASCII.GetString(e.RawData));
            viewer.OnClose += (s, e) => received.Add("closed");
            viewer.Connect();

            Assert.True(received.TryTake(out var greeting, 10000));
            Assert.Equal("RFB 000.000\n", greeting);
            // The engine sends its greeting before it starts reading the viewer.
            System.Threading.Thread.Sleep(500);
            viewer.Send(Encoding.ASCII.GetBytes("ID:" + repeaterId));
            return viewer;
        }

        private static string Read(SslStream stream, int length)
        {
            var buffer = new byte[length];
            var read = 0;
            while (read < buffer.Length)
            {
                read += stream.Read(buffer, read, buffer.Length - read);
            }
            return Encoding.ASCII.GetString(buffer);
        }

        [Fact]
        public void RelayPairsAnAgentTlsConnectionWithAWebSocketViewerBothWays()
        {
            int agentPort = FreePort(), viewerPort = FreePort();
            var engine = Miletia.VncSecureEngine.VncSecureEngine.Instance;
            engine.StartEngine(agentPort, viewerPort);

            using (var agent = new TcpClient("127.0.0.1", agentPort))
            using (var agentStream = ConnectAgent(agent, "AB12CD34", "RFB 003.008\n"))
            {
                Assert.True(TestDatabase.WaitFor(() => engine.GetConnection("AB12CD34")?.RfbProtocol != null));

                var received = new BlockingCollection<string>();
                using (var viewer = ConnectViewer(viewerPort, "AB12CD34", received))
                {
                    Assert.True(received.TryTake(out var protocol, 10000));
                    Assert.Equal("RFB 003.008\n", protocol);

                    viewer.Send(Encoding.ASCII.GetBytes("to-agent"));
                    Assert.Equal("to-agent", Read(agentStream, 8));

                    Write(agentStream, Encoding.ASCII.GetBytes("to-viewer"));
                    Assert.True(received.TryTake(out var fromAgent, 10000));
                    Assert.Equal("to-viewer", fromAgent);
                }
            }
        }

        [Fact]
        public void ASecondAgentConnectionWithTheSameIdDoesNotReplaceTheConnectedAgent()
        {
            int agentPort = FreePort(), viewerPort = FreePort();
            var engine = Miletia.VncSecureEngine.VncSecureEngine.Instance;
            engine.StartEngine(agentPort, viewerPort);

            using (var agent = new TcpClient("127.0.0.1", agentPort))
            using (var agentStream = ConnectAgent(agent, "CD34EF56", "RFB 003.008\n"))
            {
                Assert.True(TestDatabase.WaitFor(() => engine.GetConnection("CD34EF56")?.RfbProtocol != null));

                using (var second = new TcpClient("127.0.0.1", agentPort))
                using (var secondStream = ConnectAgent(second, "CD34EF56", "RFB 003.003\n"))
                {
                    // Waits until the engine has dealt with the second connection (closed, or kept until the timeout).
                    secondStream.ReadTimeout = 5000;
                    try
                    {
                        secondStream.Read(new byte[1], 0, 1);
                    }
                    catch (System.Exception)
                    {
                        // Closed by the engine, or the timeout (Mono wraps it in an AggregateException).
                    }
                }

                var received = new BlockingCollection<string>();
                using (var viewer = ConnectViewer(viewerPort, "CD34EF56", received))
                {
                    Assert.True(received.TryTake(out var protocol, 10000));
                    Assert.Equal("RFB 003.008\n", protocol);

                    viewer.Send(Encoding.ASCII.GetBytes("to-agent"));
                    agentStream.ReadTimeout = 10000;
                    Assert.Equal("to-agent", Read(agentStream, 8));
                }
            }
        }

        [Fact]
        public void ASecondViewerWithTheSameIdDoesNotTakeOverTheAttachedViewer()
        {
            int agentPort = FreePort(), viewerPort = FreePort();
            var engine = Miletia.VncSecureEngine.VncSecureEngine.Instance;
            engine.StartEngine(agentPort, viewerPort);

            using (var agent = new TcpClient("127.0.0.1", agentPort))
            using (var agentStream = ConnectAgent(agent, "EF56AB12", "RFB 003.008\n"))
            {
                Assert.True(TestDatabase.WaitFor(() => engine.GetConnection("EF56AB12")?.RfbProtocol != null));

                var received = new BlockingCollection<string>();
                var secondReceived = new BlockingCollection<string>();
                using (var viewer = ConnectViewer(viewerPort, "EF56AB12", received))
                {
                    Assert.True(received.TryTake(out var protocol, 10000));
                    Assert.Equal("RFB 003.008\n", protocol);

                    using (ConnectViewer(viewerPort, "EF56AB12", secondReceived))
                    {
                        Assert.True(secondReceived.TryTake(out var secondAnswer, 10000));
                        Assert.Equal("closed", secondAnswer);

                        Write(agentStream, Encoding.ASCII.GetBytes("to-viewer"));
                        Assert.True(received.TryTake(out var fromAgent, 10000));
                        Assert.Equal("to-viewer", fromAgent);
                    }
                }
            }
        }
    }
}
