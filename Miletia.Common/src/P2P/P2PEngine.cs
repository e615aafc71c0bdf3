using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Utils;

namespace Miletia.Common.P2P
{
    /// <summary>
    /// Peer to peer engine of the agent: keeps the history of the downloaded chunks, keyed by
    /// file name followed by the start and end offsets. A chunk is asked of the agents of the local
    /// network by a UDP broadcast on the P2P port (ASK); an agent whose history marks it written
    /// sends its bytes back over TCP to the asker's P2P port (DAT).
    /// </summary>
    public class P2PEngine
    {
        private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(1);

        private readonly ConcurrentDictionary<string, ChunkState> chunkHistory = new ConcurrentDictionary<string, ChunkState>();
        // Hash of the model each file was asked for, so that only an ask for the same file is answered.
        private readonly ConcurrentDictionary<string, string> fileHashes = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, TaskCompletionSource<byte[]>> waitingChunks = new ConcurrentDictionary<string, TaskCompletionSource<byte[]>>();
        private readonly int port;
        private readonly string folder;
        private readonly IPAddress localAddress;
        private readonly IPAddress broadcastAddress;
        private UdpClient askListener;
        private TcpListener dataListener;
        private volatile bool running;

        /// <summary>
        /// Running engine; null while no engine is started.
        /// </summary>
        public static P2PEngine Instance { get; private set; }

        /// <param name="port">The P2P port, for the asks (UDP) and the answers (TCP).</param>
        /// <param name="folder">The agent's download folder, where the written chunks are read.</param>
        /// <param name="localAddress">The address of this agent on the local network.</param>
        /// <param name="broadcastAddress">The broadcast address of the local network.</param>
        public P2PEngine(int port, string folder, IPAddress localAddress, IPAddress broadcastAddress)
        {
            this.port = port;
            this.folder = folder;
            this.localAddress = localAddress;
            this.broadcastAddress = broadcastAddress;
        }

        /// <summary>
        /// Listens on the P2P port and becomes the running engine.
        /// </summary>
        public void Start()
        {
            try
            {
                this.dataListener = new TcpListener(this.localAddress, this.port);
                this.dataListener.Start();
                this.askListener = new UdpClient();
                // Shared, so that every engine of a machine hears the broadcasts.
                this.askListener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                this.askListener.Client.Bind(new IPEndPoint(IPAddress.Any, this.port));
            }
            catch (Exception)
            {
                this.Stop();
                throw;
            }

            this.running = true;
            new Thread(this.ReceiveAsks) { IsBackground = true, Name = "P2P asks" }.Start();
            new Thread(this.ReceiveData) { IsBackground = true, Name = "P2P data" }.Start();
            Instance = this;
            Logger.GetLogger(this).Info("P2P engine started on port {0}", this.port);
        }

        public void Stop()
        {
            this.running = false;
            this.askListener?.Close();
            this.dataListener?.Stop();
            if (Instance == this)
            {
                Instance = null;
            }
            Logger.GetLogger(this).Info("P2P engine stopped");
        }

        /// <summary>
        /// Forgets the chunks of a file.
        /// </summary>
        public static void ResetChunkHistory(string file)
        {
            var history = Instance?.chunkHistory;
            if (history == null)
            {
                return;
            }

            foreach (var key in history.Keys.Where(x => x.StartsWith(file.Trim())))
            {
                ChunkState removed;
                history.TryRemove(key, out removed);
            }
        }

        public void SetChunkHistory(string key, ChunkState state)
        {
            this.chunkHistory[key] = state;
        }

        public void SetChunkHistoryStatus(string key, bool writed)
        {
            ChunkState state;
            if (this.chunkHistory.TryGetValue(key, out state))
            {
                state.Writed = writed;
            }
        }

        /// <summary>
        /// Asks the other agents for the bytes between both offsets; null when no agent sent them,
        /// whole and matching their checksum, within a short wait.
        /// </summary>
        public byte[] RequestAgents(IModelTransfer model, long offsetStart, long offsetEnd)
        {
            var file = new FileInfo(model.TargetPath).Name.Trim();
            var key = file + offsetStart + offsetEnd;
            var waiting = new TaskCompletionSource<byte[]>();
            this.fileHashes[file] = model.Hash;
            this.waitingChunks[key] = waiting;
            try
            {
                // Sent from this agent's address, where the answers are awaited.
                using (var asker = new UdpClient(new IPEndPoint(this.localAddress, 0)) { EnableBroadcast = true })
                {
                    var ask = Encoding.UTF8.GetBytes(string.Join("\n", WorkflowStep.ASK, file, offsetStart, offsetEnd, model.Hash));
                    asker.Send(ask, ask.Length, new IPEndPoint(this.broadcastAddress, this.port));
                }

                return waiting.Task.Wait(AnswerTimeout) ? waiting.Task.Result : null;
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Warn("Unable to ask the other agents for " + key, e);
                return null;
            }
            finally
            {
                this.waitingChunks.TryRemove(key, out waiting);
            }
        }

        private void ReceiveAsks()
        {
            while (this.running)
            {
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var ask = Encoding.UTF8.GetString(this.askListener.Receive(ref from)).Split('\n');
                    ThreadPool.QueueUserWorkItem(_ => this.Answer(ask, from.Address));
                }
                catch (Exception e) when (this.running)
                {
                    Logger.GetLogger(this).Warn("Unable to receive an ask", e);
                }
                catch (Exception)
                {
                    // Stopped
                }
            }
        }

        /// <summary>
        /// Sends the bytes of a chunk this agent has written, for the same file, to the asker.
        /// </summary>
        private void Answer(string[] ask, IPAddress asker)
        {
            ChunkState state;
            string hash;
            long offsetStart, offsetEnd;
            if (ask.Length != 5 || ask[0] != WorkflowStep.ASK.ToString() || !long.TryParse(ask[2], out offsetStart) || !long.TryParse(ask[3], out offsetEnd)
                || !this.chunkHistory.TryGetValue(ask[1] + offsetStart + offsetEnd, out state) || !state.Writed
                || !this.fileHashes.TryGetValue(ask[1], out hash) || hash != ask[4])
            {
                return;
            }

            try
            {
                byte[] data;
                using (var stream = File.OpenRead(Path.Combine(this.folder, ask[1])))
                {
                    // Both offsets included, as in the manager's ranges the checksum was given for.
                    data = new byte[Math.Min(offsetEnd + 1, stream.Length) - offsetStart];
                    stream.Seek(offsetStart, SeekOrigin.Begin);
                    for (int read = 0, count; read < data.Length; read += count)
                    {
                        count = stream.Read(data, read, data.Length - read);
                        if (count == 0)
                        {
                            return;
                        }
                    }
                }

                using (var client = new TcpClient())
                {
                    if (!client.ConnectAsync(asker, this.port).Wait(AnswerTimeout))
                    {
                        return;
                    }

                    using (var writer = new BinaryWriter(client.GetStream()))
                    {
                        writer.Write(WorkflowStep.DAT.ToString());
                        writer.Write(ask[1] + offsetStart + offsetEnd);
                        writer.Write(state.Checksum);
                        writer.Write(data.Length);
                        writer.Write(data);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Warn("Unable to send a chunk to " + asker, e);
            }
        }

        private void ReceiveData()
        {
            while (this.running)
            {
                try
                {
                    var client = this.dataListener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => this.Receive(client));
                }
                catch (Exception e) when (this.running)
                {
                    Logger.GetLogger(this).Warn("Unable to receive a chunk", e);
                }
                catch (Exception)
                {
                    // Stopped
                }
            }
        }

        /// <summary>
        /// Hands a chunk to its ask when it is whole and matches the checksum the history holds.
        /// </summary>
        private void Receive(TcpClient client)
        {
            try
            {
                using (client)
                using (var reader = new BinaryReader(client.GetStream()))
                {
                    client.ReceiveTimeout = (int)AnswerTimeout.TotalMilliseconds;
                    TaskCompletionSource<byte[]> waiting;
                    ChunkState own;
                    var step = reader.ReadString();
                    var key = reader.ReadString();
                    var checksum = reader.ReadString();
                    if (step != WorkflowStep.DAT.ToString() || !this.waitingChunks.TryGetValue(key, out waiting))
                    {
                        return;
                    }

                    var length = reader.ReadInt32();
                    var data = reader.ReadBytes(length);
                    var expected = this.chunkHistory.TryGetValue(key, out own) ? own.Checksum : checksum;
                    if (data.Length == length && data.GetThumbprint(HashAlgorithmType.Sha256) == expected)
                    {
                        waiting.TrySetResult(data);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Debug("Chunk not received: " + e.Message);
            }
        }
    }
}
