/*
 * Relays remote-desktop traffic between agents that connect over TLS on a plain TCP port and
 * viewers that connect over a secure WebSocket, pairing the two sides by a repeater id. Each agent
 * and each viewer gets its own thread: agent bytes are pushed to the paired viewer socket, and
 * viewer bytes are written to the agent's SslStream. All sessions live in one shared list guarded
 * by a lock, and the manager side registers them ahead of time via CreateConnection or the agent
 * creates them on connect. Stopping a session closes both sides, publishes a hidden stop task to
 * the agent when it is online, refreshes the web UI of the users concerned and removes the session
 * from the list. A stop request can come from MQTT, from either socket closing, or from the
 * manager, and shutdown runs through StopAllConnections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Fleck;
using Miletia.Async;
using Miletia.ManagerMqtt;
using Miletia.Common.Commands;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.RemoteServices;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.SchedulingEngine;
using Miletia.Web.Server.Administration;
using Utils = Miletia.Common.Utils.Utils;

namespace Miletia.VncSecureEngine
{
    public class VncSecureEngine : IVncSecureEngine, IDisposable
    {
        /// <summary>
        /// Set once by the Instance getter; the static StopAllConnections and
        /// RemoveSessionFromConnections do nothing while it is still null.
        /// </summary>
        private static VncSecureEngine _instance;

        /// <summary>
        /// Both listeners bind every IPv4 interface of the host.
        /// </summary>
        private static readonly IPAddress IpListenerAgent = IPAddress.Parse("0.0.0.0");
        private static readonly IPAddress IpListenerWebSocket = IPAddress.Parse("0.0.0.0");

        /// <summary>
        /// Static cache filled on first access to ServerCertificate; while it stays null, every
        /// access asks the server administration again.
        /// </summary>
        private static X509Certificate2 _serverCertificate;
        /// <summary>
        /// Shared session list; every read or write goes through _connectionsLocker, and lookups
        /// expect at most one entry per repeater id.
        /// </summary>
        private readonly List<VncConnection> _connections;
        /// <summary>
        /// Copied into each new VncConnection as PortWebSocket, so SetPorts or StartEngine must run
        /// before sessions are created for them to report the right port.
        /// </summary>
        private static int PortListenerWebsocket { get; set; }

        private WebSocketServer _websocketServer;
        private TcpListener _listenerAgent;
        private static int PortListenerAgent { get; set; }

        /// <summary>
        /// Whenever both locks are taken, this one is taken before stopConnexionLocker, in
        /// StopConnection and StopAllConnections alike, so the two never wait on each other in
        /// opposite order.
        /// </summary>
        private readonly object _connectionsLocker = new object();
        private readonly AsyncRequestEngine _asyncEngine;
        private MqttEngine _mqttEngine;

        /// <summary>
        /// Static, so stop sequences are serialised across the whole process and not only per
        /// instance.
        /// </summary>
        private static readonly object stopConnexionLocker = new object();

        public static VncSecureEngine Instance
        {
            get
            {
                // EnsureInitialized stores only one instance even when threads race, though under
                // contention the constructor may run more than once.
                return LazyInitializer.EnsureInitialized(ref _instance, () => new VncSecureEngine());
            }
        }

        /// <summary>
        /// Cleared by StopAllConnections to end the accept loop and the agent read loops;
        /// StartEngineFullConfig sets it back to true.
        /// </summary>
        private bool ContinueToRun { get; set; }

        private VncSecureEngine()
        {
            _connections = new List<VncConnection>();
            ContinueToRun = true;
            // load this part only if MQTT engine already instantiated somewhere... and count on MQTT engine loaded event
            // This way, all worked as before with all processes enter and exit the RPC one way or another
            try
            {
                // Throws MqttNotAvailableException when no MQTT engine exists yet, which sends
                // control to the deferred subscription below.
                _mqttEngine = MqttEngine.GetInstance();
                // always remove previous remote procedure attached, otherwise the handler is not instantiated correctly (and it becomes a problem with multi connections per client)
                _mqttEngine.VncStopReceived -= OnVncStopReceivedByMqtt;
                _mqttEngine.VncStopReceived += OnVncStopReceivedByMqtt;
            }
            catch (MqttNotAvailableException)
            {
                // Deferred path: OnMqttEngineLoaded attaches the stop handler once the MQTT engine
                // announces itself.
                MqttEngine.EngineLoaded -= OnMqttEngineLoaded;
                MqttEngine.EngineLoaded += OnMqttEngineLoaded;
            }
            _asyncEngine = AsyncRequestEngine.Instance;
        }

        /// <summary>
        /// Receives the engine raised by the EngineLoaded event and keeps it so Dispose can detach
        /// the handler later.
        /// </summary>
        private void OnMqttEngineLoaded(MqttEngine mqttEngine)
        {
            _mqttEngine = mqttEngine;
            // always remove previous remote procedure attached, otherwise the handler is not instantiated correctly (and it becomes a problem with multi connections per client)
            _mqttEngine.VncStopReceived -= OnVncStopReceivedByMqtt;
            _mqttEngine.VncStopReceived += OnVncStopReceivedByMqtt;
        }

        public X509Certificate2 ServerCertificate
        {
            get
            {
                if (_serverCertificate == null)
                {
                    _serverCertificate = ServerAdministration.GetServerAdministration().GetCertificate();
                }
                return _serverCertificate;
            }
        }

        /// <summary>
        /// Records the ports without opening listeners, for setups where the VNC server is not
        /// embedded but new sessions still need the WebSocket port.
        /// </summary>
        public void SetPorts(int listeningPortAgent, int listeningPortWebsocket)
        {
            PortListenerAgent = listeningPortAgent;
            PortListenerWebsocket = listeningPortWebsocket;
        }

        public IList<VncConnection> GetConnections(string username = null)
        {
            lock (_connectionsLocker)
            {
                // Both branches return a new list, so callers can iterate or stop sessions without
                // holding the lock.
                return string.IsNullOrWhiteSpace(username) ?
                    _connections.ToList() : _connections.Where(x => x.Users.Contains(username)).ToList();
            }
        }

        public VncConnection GetConnection(string repeaterId, string username = null)
        {
            lock (_connectionsLocker)
            {
                // SingleOrDefault throws if two entries share the repeater id; with a username, a
                // session the user is not listed on counts as not found.
                return string.IsNullOrWhiteSpace(username) ?
                    _connections.SingleOrDefault(x => x.RepeaterId == repeaterId) : _connections.SingleOrDefault(x => x.RepeaterId == repeaterId && x.Users.Contains(username));
            }
        }

        /// <summary>
        /// Stop the specified VNC session
        /// </summary>
        /// <param name="repeaterId"></param>
        private void OnVncStopReceivedByMqtt(string repeaterId)
        {
            // Blank ids from MQTT are ignored.
            if (string.IsNullOrWhiteSpace(repeaterId)) return;
            lock (_connectionsLocker)
            {
                // GetConnection takes the same lock again, which is allowed because Monitor locks
                // are re-entrant on the owning thread.
                var vncConnection = GetConnection(repeaterId);
                if (vncConnection == null) return;
                Logger.GetLogger(this).Info("Stop VNC connection: " + vncConnection.HostName + " (" + vncConnection.AgentIp + ")");

                using (var daoContext = DaoContext.Create(false))
                {
                    // Goes through the non-forced stop, so a session already marked unavailable is
                    // left as is.
                    StopConnection(daoContext, vncConnection);
                }
            }
        }

        /// <summary>
        /// Opens both listeners; any failure is logged as fatal and rethrown to the caller.
        /// </summary>
        public void StartEngine(int listeningPortAgent, int listeningPortWebsocket)
        {
            try
            {
                PortListenerWebsocket = listeningPortWebsocket;
                // The agent listener starts first, so a failure there prevents the WebSocket
                // server from being created.
                CreateAgentListener(listeningPortAgent);
                CreateWebSocket(PortListenerWebsocket);
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Fatal("Unable to start VNC engine", ex);
                throw;
            }
        }

        private void CreateWebSocket(int listeningPortWebsocket)
        {
            // Without a certificate no WebSocket server is created at all, so viewers cannot
            // connect even though agents can.
            if (ServerCertificate != null)
            {
                // TLS 1.1 and 1.2 only, with the "binary" subprotocol; NoDelay turns off Nagle
                // batching so small frames go out at once.
                _websocketServer =
                    new WebSocketServer(string.Format("wss://{0}:{1}", IpListenerWebSocket, listeningPortWebsocket),
                        true)
                    {
                        Certificate = ServerCertificate,
                        RestartAfterListenError = true,
                        EnabledSslProtocols = SslProtocols.Tls11 | SslProtocols.Tls12,
                        SupportedSubProtocols = new[] {"binary"},
                        ListenerSocket = {NoDelay = true}
                    };

                // The configuration callback runs once per accepted socket and only wires up its
                // handlers.
                _websocketServer.Start(socket =>
                {
                    socket.OnError = ex =>
                    {
                        Logger.GetLogger(this).Error(ex.Message, ex);
                    };
                    socket.OnOpen = () =>
                        {
                            // Each opened viewer gets its own named thread, which sends the
                            // greeting and installs the data and close handlers, then returns.
                            var threadViewer = new Thread(ViewerThread)
                            {
                                Name = "ViewerThreadSocket_" + Guid.NewGuid()
                            };
                            threadViewer.Start(socket);
                        };
                });
            }
            else
            {
                Logger.GetLogger(this).Error("Unable to find the certificate to secure the VNC sockets !");
            }
        }

        /// <summary>
        /// Drives the viewer side: greets with a placeholder RFB version, binds the socket to a
        /// session on its first binary message, then forwards later messages to the agent. The cnx
        /// and protocolSent locals are captured by the handlers and carry state between messages.
        /// </summary>
        private void ViewerThread(object obj)
        {
            VncConnection cnx = null;

            var socket = (IWebSocketConnection)obj;
            var protocolSent = false;

            Logger.GetLogger(this).Info("New viewer connected to VncSecureEngine {0}",
                socket.ConnectionInfo.Id);

            Logger.GetLogger(this).Debug("Send Fake RFB protocol");
            // An RFB version handshake is a 12-byte ASCII string; this placeholder lets the viewer
            // answer with its connection id before the agent's real version is known.
            var data = Encoding.ASCII.GetBytes("RFB 000.000\n");
            socket.Send(data);

            socket.OnBinary = bytes =>
            {
                try
                {
                    // Empty frames are ignored.
                    if (bytes.Length != 0)
                    {
                        // Get full string
                        if (cnx == null)
                        {
                            // The first non-empty message must carry the repeater id; cnx stays
                            // null until a session is matched.
                            Logger.GetLogger(this).Debug("Read response from Viewer, must send connection ID");
                            // FIX Not sure, but some messages stay in buffer cause of the missing null byte
                            bytes =
                                bytes.AsEnumerable().Reverse().SkipWhile(x => x == 0).Reverse()
                                    .ToArray();
                            var repeaterId = Utils.ExtractRepeaterId(bytes);
                            lock (_connectionsLocker)
                            {
                                cnx = GetConnection(repeaterId);
                                // A viewer still attached keeps its session: another one does not take it over
                                if (cnx != null && (cnx.Viewer == null || !cnx.Viewer.IsAvailable))
                                {
                                    // Binds this socket as the session's viewer, replacing a
                                    // viewer that is no longer available.
                                    cnx.Viewer = socket;
                                }
                                else
                                {
                                    cnx = null;
                                    // The exception thrown next is caught by the handler's own
                                    // catch and only logged at debug level.
                                    socket.Close();
                                    throw new Exception(
                                        "No connection from agent side, this websocket connection is useless");
                                }
                            }
                        }

                        if (cnx != null && !protocolSent)
                        {
                            // Runs in the same call that matched the session, so the id message
                            // itself is never forwarded to the agent. On timeout protocolSent
                            // stays false and the next message tries again.
                            protocolSent = WaitForRFBProtocol(socket, cnx);
                        }
                        else if (cnx?.Agent != null && cnx.Agent.Connected && cnx.SslStream != null)
                        {
                            // Once the protocol has been sent, viewer bytes are written straight
                            // to the agent's TLS stream.
                            cnx.SslStream.Write(bytes, 0, bytes.Length);
                        }
                        else
                        {
                            // Data arriving while no agent is attached is dropped.
                            Logger.GetLogger(this).Debug("No agent on left side to send data");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in a frame, including an unknown repeater id, is logged at debug
                    // level only and the socket handler keeps running.
                    Logger.GetLogger(this).Debug(ex.Message, ex);
                }
            };

            // A viewer that closed before being matched to a session has nothing to stop.
            socket.OnClose = () =>
            {
                Logger.GetLogger(this).Info("Viewer has closed the connection");
                if (cnx == null) return;
                using (var daoContext = DaoContext.Create(false))
                {
                    // Non-forced stop: it acts only if the session is still marked available.
                    StopConnection(daoContext, cnx);
                }
            };
        }

        /// <summary>
        /// Waits for the agent thread to store its 12-byte RFB version on the session, then sends
        /// it to the viewer and returns true. Polls every 500 ms through recursion; after 30
        /// retries (about 15 seconds) it logs an error and returns false.
        /// </summary>
        private bool WaitForRFBProtocol(IWebSocketConnection socket, VncConnection cnx, int retry = 0)
        {
            var returnTrue = false;
            if (cnx.RfbProtocol != null)
            {
                Logger.GetLogger(this).Debug("Send saved RFB protocol to viewer");
                socket.Send(cnx.RfbProtocol);
                returnTrue = true;
            }
            else
            {
                // retry counts from 0 to 30, so at most 31 checks are made; the calling thread
                // sleeps through the wait.
                if (retry < 30) // still under 15s to try
                {
                    retry++;
                    Thread.Sleep(500);
                    returnTrue = WaitForRFBProtocol(socket, cnx, retry);
                }
                else
                {
                    Logger.GetLogger(this).Error("No RFB protocol to send to Viewer");
                }
            }
            return returnTrue;
        }

        /// <summary>
        /// Starts listening before the thread exists, so a bind failure is thrown to StartEngine.
        /// </summary>
        private void CreateAgentListener(int listeningPort)
        {
            _listenerAgent = new TcpListener(IpListenerAgent, listeningPort);
            _listenerAgent.Start();

            Logger.GetLogger(this).Info("Vnc engine agent listener on: " + _listenerAgent.LocalEndpoint);
            var thread = new Thread(ListenerAgentThread)
            {
                Name = "AgentListenerThread"
            };
            thread.Start(_listenerAgent);
        }

        /// <summary>
        /// Accepts agents until ContinueToRun is false; each client gets its own thread.
        /// </summary>
        private void ListenerAgentThread(object obj)
        {
            try
            {
                var listener = (TcpListener)obj;
                while (ContinueToRun)
                {
                    Logger.GetLogger(this).Debug("Waiting for new agent");
                    // Blocks; TcpListener.Stop in StopAllConnections makes it throw, which ends
                    // the loop through the catch below.
                    var newClient = listener.AcceptTcpClient();
                    var thread = new Thread(AgentThread)
                    {
                        Name = "ThreadAgent-" + Guid.NewGuid()
                    };
                    thread.Start(newClient);
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Agent side of a session: TLS handshake, repeater id, 12-byte RFB version, then a read
        /// loop that pushes each chunk to the viewer. Whatever ends the loop, the finally closes
        /// the TCP client and stops the session if one was bound.
        /// </summary>
        private void AgentThread(object newClient)
        {
            var tcpClientAgent = (TcpClient)newClient;
            VncConnection cnx = null;

            Logger.GetLogger(this).Info("New agent connected to VncSecureEngine {0}", tcpClientAgent.Client.RemoteEndPoint);

            try
            {
                // Returns null only when the client is no longer connected; a failed handshake
                // throws and is caught below.
                var sslStream = InitSslStream(tcpClientAgent);

                Logger.GetLogger(this).Debug("sslStream authenticated, listen for agentID");

                if (sslStream != null)
                {
                    // A null result means the session for this id still has a live agent, so this
                    // second agent is logged and dropped.
                    if ((cnx = GetOrCreateConnectionFromAgent(sslStream, tcpClientAgent)) != null)
                    {
                        // Must come before the relay loop: the first 12 bytes after the id are the
                        // version string that WaitForRFBProtocol hands to the viewer.
                        GetRfbProtocol(cnx);

                        // When Read returns 0 the inner loop ends and this loop checks the socket
                        // state again before reading more.
                        while (tcpClientAgent.Connected && ContinueToRun)
                        {
                            Logger.GetLogger(this).Debug("Begin listen all frames from Agent");
                            var bytes = new byte[4096];
                            try
                            {
                                int i;
                                // Read returns 0 at end of stream; at most 4096 bytes are taken
                                // per call.
                                while ((i = sslStream.Read(bytes, 0, bytes.Length)) != 0 && ContinueToRun)
                                {
                                    // Copies only the i bytes read, because Send transmits the
                                    // whole array it is given.
                                    var readBytes = new byte[i];
                                    Array.Copy(bytes, readBytes, i);
                                    if (cnx.Viewer != null && cnx.Viewer.IsAvailable)
                                    {
                                        cnx.Viewer.Send(readBytes);
                                    }
                                    else
                                    {
                                        // Agent data is dropped while no viewer is available, e.g.
                                        // before the viewer has sent its id.
                                        Logger.GetLogger(this).Debug("No viewer to send data");
                                    }
                                    // A fresh buffer per read, so the array just sent is never
                                    // reused while a send may still hold it.
                                    bytes = new byte[4096];
                                }
                            }
                            catch (IOException ex)
                            {
                                Logger.GetLogger(this).Debug(ex.Message, ex);
                                // Rethrown so the outer catch and finally close the client and
                                // stop the session.
                                throw; // force disconnexion
                            }
                        }
                    }
                    else
                    {
                        Logger.GetLogger(this).Error("Agent ID is missing or unknown can't continue the process");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex.Message, ex);
            }
            finally
            {
                // The SslStream was opened with leaveInnerStreamOpen set to true, so the TCP
                // client is closed here explicitly.
                tcpClientAgent.Close();
                if (cnx != null)
                {
                    using (var daoContext = DaoContext.Create(false))
                    {
                        StopConnection(daoContext, cnx);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the agent's 12-byte RFB version one byte at a time and stores it on the session.
        /// ReadByte returns -1 at end of stream, and Convert.ToByte throws on it, ending the agent
        /// thread through its catch.
        /// </summary>
        private void GetRfbProtocol(VncConnection vncConnection)
        {
            Logger.GetLogger(this).Debug("Listen for RFB protocol");
            var readBytesRfbProtocol = new List<int>();
            // If ContinueToRun turns false early, fewer than 12 values are collected and the
            // indexing below throws.
            do
            {
                readBytesRfbProtocol.Add(vncConnection.SslStream.ReadByte());
            } while (readBytesRfbProtocol.Count < 12 && ContinueToRun);
            var readBytes = new byte[12];
            for (var i = 0; i < readBytes.Length; i++)
            {
                readBytes[i] = Convert.ToByte(readBytesRfbProtocol[i]);
            }
            vncConnection.RfbProtocol = readBytes;
            var str = Encoding.ASCII.GetString(vncConnection.RfbProtocol);
            Logger.GetLogger(this).Debug("connection.RfbProtocol is: " + str);
        }

        /// <summary>
        /// Wraps the client stream in TLS as server with the shared certificate, without asking for
        /// a client certificate and with revocation checking on.
        /// </summary>
        private SslStream InitSslStream(TcpClient tcpClientAgent)
        {
            SslStream sslStream = null;
            if (tcpClientAgent.Connected)
            {
                // The second argument true keeps the network stream open when the SslStream is
                // closed.
                sslStream = new SslStream(tcpClientAgent.GetStream(), true);
                Logger.GetLogger(this).Debug("sslStream.AuthenticateAsServer");
                // Ignore client certificates ( null, false ), Certificate revocation is not correctly manage at this time at the agent side: https://github.com/dotnet/corefx/issues/24694  
                sslStream.AuthenticateAsServer(ServerCertificate, false, SslProtocols.Tls11 | SslProtocols.Tls12, true);
            }
            return sslStream;
        }

        /// <summary>
        /// Reads a length byte, then that many bytes as the id message, and binds the agent to the
        /// matching session or to a new one. A length of 0 still reads one byte, because the loop
        /// body runs before the check: a length of 3 reads 3 bytes, a length of 0 reads 1.
        /// </summary>
        private VncConnection GetOrCreateConnectionFromAgent(SslStream sslStream, TcpClient tcpClientAgent)
        {
            var lBytes = new List<int>();
            Logger.GetLogger(this).Debug("Get connection ID from Agent");
            var lengthToRead = sslStream.ReadByte();
            do
            {
                lBytes.Add(sslStream.ReadByte());
                lengthToRead--;
            } while (lengthToRead > 0 && ContinueToRun);
            var readBytes = new byte[lBytes.Count];
            for (var i = 0; i < readBytes.Length; i++)
            {
                readBytes[i] = Convert.ToByte(lBytes[i]);
            }
            // Looked up outside the lock of this method; GetConnection locks the list itself.
            var repeaterId = Utils.ExtractRepeaterId(readBytes);
            var cnx = GetConnection(repeaterId);
            // An agent stream still connected keeps its session: another connection does not replace it
            if (cnx?.Agent?.Client?.Connected == true)
            {
                // Returns null so AgentThread logs an error and closes this new client, leaving
                // the existing session untouched.
                return null;
            }
            if (cnx != null)
            {
                // A session registered by the manager through CreateConnection gets its agent side
                // attached here.
                cnx.Agent = tcpClientAgent;
                cnx.SslStream = sslStream;
            }
            else
            {
                // No prior session: this one starts with AgentId 0, which UpdateVnc treats as
                // listener-initiated and fills in from the database.
                cnx = new VncConnection
                {
                    RepeaterId = repeaterId,
                    Agent = tcpClientAgent,
                    Viewer = null,
                    SslStream = sslStream,
                    PortWebSocket = PortListenerWebsocket
                };
                lock (_connectionsLocker)
                {
                    _connections.Add(cnx);
                }
            }
            return cnx;
        }

        /// <summary>
        /// True when no session exists yet for the repeater id, so callers can choose between
        /// CreateConnection and UpdateConnection.
        /// </summary>
        public bool NeedNewConnection(string repeaterId)
        {
            lock (_connectionsLocker)
            {
                return GetConnection(repeaterId) == null;
            }
        }

        /// <summary>
        /// Registers a manager-initiated session before the agent connects, filled from the agent
        /// record. No duplicate check is made here, and a second entry with the same id would make
        /// GetConnection throw.
        /// </summary>
        public void CreateConnection(string username, string repeaterId, string host, AgentPoco agent)
        {
            var cnx = new VncConnection
            {
                RepeaterId = repeaterId,
                AgentId = agent.Id,
                HostName = agent.MachineName,
                AgentIp = agent.IpAddress,
                PortWebSocket = PortListenerWebsocket,
                Host = host
            };

            if (!cnx.Users.Contains(username))
                cnx.Users.Add(username);

            lock (_connectionsLocker)
            {
                _connections.Add(cnx);
            }
        }

        /// <summary>
        /// Adds a user to an existing session; unknown ids are ignored and a user is never listed
        /// twice.
        /// </summary>
        public void UpdateConnection(string username, string repeaterId)
        {
            lock (_connectionsLocker)
            {
                var connexion = GetConnection(repeaterId);
                if (connexion != null && !connexion.Users.Contains(username))
                    connexion.Users.Add(username);
            }
        }

        /// <summary>
        /// A ProViewer service entry, when present, decides the answer even if a VNC entry also
        /// exists; with neither, the feature counts as not installed.
        /// </summary>
        private bool IsFeatureInstalled(AgentPoco agent)
        {
            var proViewer = agent.RemoteServices.FirstOrDefault(x => x is ProViewerPoco) as ProViewerPoco;
            if (proViewer != null)
                return proViewer.FeatureInstalled;

            var vnc = agent.RemoteServices.FirstOrDefault(x => x is VncPoco) as VncPoco;
            return vnc != null && vnc.FeatureInstalled;
        }

        /// <summary>
        /// Pushes the session state to the web pages of logged-in users who have the agent in their
        /// scope. With a session, only users listed on it are notified; without one, every in-scope
        /// user is told about the agent so a page opened before the agent connects still shows
        /// status.
        /// </summary>
        public void UpdateVnc(IDaoContext daoContext, string repeaterId, AgentPoco agent)
        {
            var sessionManager = SessionManager.Instance;
            lock (_connectionsLocker)
            {
                var vncConnection = GetConnection(repeaterId);
                if (vncConnection != null)
                {
                    // The agent is looked up by its id when the session knows it, otherwise by
                    // repeater id; failing both, an exception is thrown.
                    if (agent == null)
                    {
                        var daoAgent = daoContext.Create<DaoAgent>();
                        if (vncConnection.AgentId != 0)
                        {
                            agent = daoAgent.Get(vncConnection.AgentId);
                        }
                        else
                        {
                            agent = daoAgent.Get(vncConnection.RepeaterId);
                        }
                        if (agent == null) throw new Exception("Unable to retrieve the agent from this VNC connection");
                    }

                    // Viewer open by listener initiated from VncSecureEngine
                    if (vncConnection.AgentId == 0)
                    {
                        Logger.GetLogger(this).Info(
                            "This connection was initiated by the listener from the VNC secure engine");
                        vncConnection.AgentId = agent.Id;
                        vncConnection.HostName = agent.MachineName;
                        vncConnection.AgentIp = agent.IpAddress;
                    }

                    // The online flag comes from the agent's last pulse record.
                    var lastPulse = daoContext.Create<DaoLastPulse>().Get(agent);
                    // Users without a current session id are skipped.
                    foreach (var username in sessionManager.Users)
                    {
                        if (vncConnection.Users.Contains(username))
                        {
                            var sessionId = sessionManager.GetSessionId(username);
                            if (sessionId != null && ManagerUtils.IsInUserScope(agent, daoContext, username))
                            {
                                var vncConnectionData =
                                    vncConnection.GetData(username, agent.AgentIdentifier, lastPulse.IsOnline);
                                vncConnectionData.Installed = IsFeatureInstalled(agent);
                                _asyncEngine.RefreshVncProxy(sessionId, vncConnectionData);
                            }
                        }
                    }
                }
                else if (agent != null)
                {
                    // No session yet: the status is built from the agent record alone.
                    var lastPulse = daoContext.Create<DaoLastPulse>().GetByAgentIdentifier(agent.AgentIdentifier);

                    // If the page is opened by the Manager and the connection from agent is not done, we still need to notify the page that the task and the status was currently submitted
                    var vncConnectionData = new VncConnectionData
                    {
                        AgentIp = agent.IpAddress,
                        HostName = agent.MachineName,
                        RepeaterId = repeaterId,
                        AgentIdentifier = agent.AgentIdentifier,
                        IsOnline = lastPulse.IsOnline,
                        Installed = IsFeatureInstalled(agent)
                    };

                    foreach (var username in sessionManager.Users)
                    {
                        var sessionId = sessionManager.GetSessionId(username);
                        if (sessionId != null && ManagerUtils.IsInUserScope(agent, daoContext, username))
                        {
                            _asyncEngine.RefreshVncProxy(sessionId, vncConnectionData);
                        }
                    }
                }
                else
                {
                    // Neither a session nor an agent is known, so there is nothing to show.
                    Logger.GetLogger(this).Warn("Unable to update the UI for the VNC connection using repeater ID `" + repeaterId + "´");
                }
            }
        }

        /// <summary>
        /// Non-forced stops act only on sessions still marked available; returns true once the
        /// session is no longer in the list.
        /// </summary>
        public bool StopConnection(IDaoContext daoContext, string repeaterId, AgentPoco agent = null, bool force = false)
        {
            bool stopped = false;
            lock (_connectionsLocker)
            {
                var vncConnection = GetConnection(repeaterId);
                if (vncConnection != null)
                {
                    stopped = StopConnection(daoContext, vncConnection, agent, force);
                }
                else
                {
                    Logger.GetLogger(this).Warn("Unable to stop the VNC connection using repeater ID `" + repeaterId + "´");
                }
            }

            return stopped;
        }

        public bool StopConnection(IDaoContext daoContext, AgentPoco agent, bool force = false)
        {
            // The repeater id is derived from the agent identifier as in GetRepeaterId.
            var repeaterId = GetRepeaterId(agent.AgentIdentifier);
            return StopConnection(daoContext, repeaterId, agent, force);
        }

        /// <summary>
        /// Resolves the agent from AgentId when none is given, then clears Available before
        /// stopping, so later non-forced calls for the same session, such as those from the close
        /// handlers, skip it.
        /// </summary>
        private bool StopConnection(IDaoContext daoContext, VncConnection vncConnection, AgentPoco agent = null,
            bool force = false)
        {
            bool stopped = false;

            if (agent == null)
            {
                agent = daoContext.Create<DaoAgent>().Get(vncConnection.AgentId);
            }

            if (vncConnection.Available || force)
            {
                vncConnection.Available = false;
                stopped = StopConnection(daoContext, agent, vncConnection);
            }

            return stopped;
        }

        /// <summary>
        /// Does the actual teardown under both locks. StopInProgress blocks re-entry while the
        /// session is being closed; the result tells whether the session has left the list.
        /// </summary>
        private bool StopConnection(IDaoContext daoContext, AgentPoco agent, VncConnection vncConnection)
        {
            lock (_connectionsLocker)
            lock (stopConnexionLocker)
            {
                if (vncConnection != null && !vncConnection.StopInProgress)
                {
                    try
                    {
                        vncConnection.StopInProgress = true;
                        // Closing the TLS stream makes the agent thread's Read fail, and closing
                        // the viewer raises its close handler; both lead back here and find the
                        // session already being stopped.
                        vncConnection.SslStream?.Close();
                        vncConnection.Agent?.Close();
                        vncConnection.Viewer?.Close();

                        SendStopVncToAgent(daoContext, vncConnection.RepeaterId, agent);
                    }
                    catch (Exception ex)
                    {
                        var msg = "An error occurs while stopping connection " + vncConnection.HostName + " (" + vncConnection.AgentIp + ")";
                        Logger.GetLogger(this).Error(msg, ex);
                    }
                    finally
                    {
                        // In the finally block, the UI refresh and the removal happen even if
                        // closing or publishing failed. The refresh runs while the session is
                        // still in the list, so its users get the final state.
                        UpdateVnc(daoContext, vncConnection.RepeaterId, agent);
                        _connections.Remove(vncConnection);                        
                    }
                }

                // Also true for a session that was never in the list.
                return !_connections.Contains(vncConnection);
            }
        }

        /// <summary>
        /// Queues a hidden one-command task asking the agent to stop its proxy, only when the last
        /// pulse says it is online. Every failure, a null agent included, is logged and swallowed.
        /// </summary>
        private void SendStopVncToAgent(IDaoContext daoContext, string repeaterId, AgentPoco agent)
        {
            // Publishing writes to the database, so the shared context must not stay read-only.
            daoContext.ReadOnly = false;
            try
            {
                var lastPulse = daoContext.Create<DaoLastPulse>().GetByAgentIdentifier(agent.AgentIdentifier);
                if (lastPulse.IsOnline)
                {
                    var command = new VncProxyCommand
                    {
                        Model = new VncProxyModel { Action = VncProxyAction.StopProxy, RepeaterId = repeaterId }
                    };

                    var commandPoco = new CommandPoco
                    {
                        BinaryCommand = command,
                        CommandType = typeof(VncProxyCommand).ToString(),
                        Guid = Guid.NewGuid()
                    };
                    // The command's WebGuid matches the command record's Guid.
                    commandPoco.BinaryCommand.WebGuid = commandPoco.Guid;

                    var task = new TaskPoco
                    {
                        Hidden = true,
                        Name = "Stop remote desktop"
                    };

                    task.Commands.Add(commandPoco);

                    using (var publisher = new Publisher(daoContext.DaoFactory, daoContext.Transaction))
                    {
                        // Publisher id 0 with type Vnc marks the task as coming from this engine
                        // rather than from a user.
                        publisher.PublisherId = 0;
                        publisher.PublisherType = PublisherType.Vnc;

                        publisher.PublishTask(task, agent);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error(e);
            }
        }

        /// <summary>
        /// Process shutdown entry point; it does nothing if the engine was never created.
        /// </summary>
        public static void StopAllConnections()
        {
            if (_instance != null)
            {
                using (var daoContext = DaoContext.Create(false))
                {
                    _instance.StopAllConnections(daoContext);
                }
            }
        }

        /// <summary>
        /// Clears ContinueToRun first so read loops end, stops every session through the
        /// forced-path overload, then stops the agent listener and disposes the WebSocket server.
        /// </summary>
        private void StopAllConnections(DaoContext daoContext)
        {
            var daoAgent = daoContext.Create<DaoAgent>();
            ContinueToRun = false;
            lock (_connectionsLocker)
            lock (stopConnexionLocker)
            {
                // A copy of the list, so removing sessions inside the loop does not disturb the
                // iteration.
                var connections = GetConnections();
                if (connections != null && connections.Count > 0)
                {
                    Logger.GetLogger(this).Debug(string.Format("Close {0} connections", connections.Count));
                    foreach (var connection in connections)
                    {
                        var agent = daoAgent.Get(connection.AgentId);
                        // Calls the teardown overload directly, so sessions are stopped whether or
                        // not they are marked available.
                        StopConnection(daoContext, agent, connection);
                    }
                }
            }

            if (_listenerAgent != null)
            {
                Logger.GetLogger(this).Debug("Stop listener agent");
                _listenerAgent.Stop();
            }

            if (_websocketServer != null)
            {
                Logger.GetLogger(this).Debug("Dispose websocket server");
                _websocketServer.Dispose();
            }
        }

        /// <summary>
        /// Looks up the user for a closed web session, removes that user from every VNC session,
        /// then drops the session from SessionManager.
        /// </summary>
        public static void RemoveSessionFromConnections(string sessionId)
        {
            if (_instance != null)
            {
                var username = SessionManager.Instance.GetUser(sessionId);
                {
                    if (username != null)
                    {
                        // Sessions stay open even when their user list becomes empty.
                        _instance.RemoveUserFromConnections(username);
                        SessionManager.Instance.Remove(username, sessionId);
                    }
                }
            }
        }

        private void RemoveUserFromConnections(string username)
        {
            lock (_connectionsLocker)
            {
                var connections = GetConnections();
                if (connections != null && connections.Count > 0)
                {
                    foreach (var connection in connections)
                    {
                        if (connection.Users.Any(x => x == username))
                        {
                            connection.Users.Remove(username);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the first 8 characters of the default GUID text, e.g.
        /// 1a2b3c4d-0000-0000-0000-000000000000 gives "1a2b3c4d".
        /// </summary>
        public string GetRepeaterId(Guid agentIdentifier)
        {
            return string.Format("{0}", agentIdentifier).Substring(0, 8);
        }

        /// <summary>
        /// Marks a session available again so a later non-forced stop will actually tear it down.
        /// </summary>
        public void EnableConnection(string repeaterId)
        {
            lock (_connectionsLocker)
            {
                var vncConnection = GetConnection(repeaterId);
                if (vncConnection != null)
                {
                    // After an execution online or after VNC connection closed
                    // We enabled dynamically the possibility to open a VNC session
                    vncConnection.Available = true;
                }
                else
                {
                    Logger.GetLogger(this).Warn("Unable to enable the VNC connection using repeater ID `" + repeaterId + "´");
                }
            }
        }

        /// <summary>
        /// Records which user holds the session and in which view mode, then refreshes the UI of
        /// the users concerned; unknown ids are only logged.
        /// </summary>
        public void LockVncConnection(DaoContext daoContext, string repeaterId, UserPoco loggedUser, bool isSingleView)
        {
            lock (_connectionsLocker)
            {
                var vncConnection = GetConnection(repeaterId);
                if (vncConnection != null)
                {
                    var daoAgent = daoContext.Create<DaoAgent>();
                    var agent = daoAgent.Get(vncConnection.AgentId);

                    vncConnection.SessionInUse = true;
                    vncConnection.SessionUsedBy = new VncSessionOwner { User = loggedUser, IsSingleView = isSingleView };

                    UpdateVnc(daoContext, repeaterId, agent);
                }
                else
                {
                    Logger.GetLogger(this).Warn("Unable to lock the VNC connection using repeater ID `" + repeaterId + "´");
                }
            }
        }

        /// <summary>
        /// Detaches the MQTT stop handler and disposes the WebSocket server; the agent listener and
        /// open sessions are left to StopAllConnections.
        /// </summary>
        public void Dispose()
        {
            if (_mqttEngine != null)
            {
                _mqttEngine.VncStopReceived -= OnVncStopReceivedByMqtt;
            }
            _websocketServer?.Dispose();
        }

        /// <summary>
        /// Just start engine on the specified parameters
        /// </summary>
        /// <param name="agentsPort"></param>
        /// <param name="viewersPort"></param>
        /// <param name="vncServerEmbedded"></param>
        public void StartEngineFullConfig(int agentsPort, int viewersPort, bool vncServerEmbedded)
        {
            // Reset here so the listener and agent loops can run again after a StopAllConnections.
            ContinueToRun = true;
            // Both ports must be positive; otherwise nothing is started or recorded.
            if (agentsPort > 0 && viewersPort > 0)
            {
                if (vncServerEmbedded)
                {
                    StartEngine(agentsPort, viewersPort);
                }
                else
                {
                    Logger.GetLogger(this).Warn("VNC server is not embedded");
                    SetPorts(agentsPort, viewersPort);
                }
            }
            else
            {
                Logger.GetLogger(this).Error("VNC is disabled cause of missing ports configuration");
            }
        }
    }
}
