// Replacement for MQTTnet 4's IMqttClient, written for this project: an MQTT 3.1.1 client over TCP or TLS (SslStream)
// with CONNECT (credentials, clean session, will), SUBSCRIBE, PUBLISH at QoS 0 and 1, PINGREQ keep-alive and DISCONNECT.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Exceptions;

namespace MQTTnet.Client
{
    public interface IMqttClient : IDisposable
    {
        event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;
        event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;
        event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;

        bool IsConnected { get; }
        /// <summary>The options of the last connect; null before it.</summary>
        MqttClientOptions Options { get; }

        Task ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken = default);
        /// <summary>Connects again with the options of the last connect.</summary>
        Task ReconnectAsync(CancellationToken cancellationToken = default);
        Task DisconnectAsync();
        Task<MqttClientSubscribeResult> SubscribeAsync(MqttClientSubscribeOptions options, CancellationToken cancellationToken = default);
        Task<MqttClientPublishResult> PublishAsync(MqttApplicationMessage applicationMessage, CancellationToken cancellationToken = default);
    }

    internal sealed class MqttClient : IMqttClient
    {
        private const byte Connect = 0x10, ConnAck = 2, Publish = 3, PubAck = 4, Subscribe = 0x82, SubAck = 9, PingReq = 0xC0, Disconnect = 0xE0;

        /// <summary>CONNACK return codes 1 to 5 of MQTT 3.1.1.</summary>
        private static readonly MqttClientDisconnectReason[] ConnectRefusals =
        {
            MqttClientDisconnectReason.UnspecifiedError, MqttClientDisconnectReason.UnsupportedProtocolVersion,
            MqttClientDisconnectReason.ClientIdentifierNotValid, MqttClientDisconnectReason.ServerUnavailable,
            MqttClientDisconnectReason.BadUserNameOrPassword, MqttClientDisconnectReason.NotAuthorized
        };

        private readonly object _sync = new object();
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        /// <summary>Waiting requests, keyed by acknowledgement packet type and packet identifier.</summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<byte[]>> _acks = new ConcurrentDictionary<int, TaskCompletionSource<byte[]>>();
        private TcpClient _tcp;
        private Stream _stream;
        private Timer _keepAlive;
        private volatile bool _connected;
        private volatile bool _disposed;
        private int _packetId;
        private int _lastReceived;

        public event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;
        public event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;
        public event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;

        public bool IsConnected => _connected;
        public MqttClientOptions Options { get; private set; }

        public async Task ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken = default)
        {
            if (_connected)
            {
                throw new InvalidOperationException("The MQTT client is already connected.");
            }
            Options = options;
            var tcp = options.AddressFamily == AddressFamily.Unspecified ? new TcpClient() : new TcpClient(options.AddressFamily);
            var reason = MqttClientDisconnectReason.UnspecifiedError;
            try
            {
                // Closing the socket is the only way to abort a pending connect or TLS handshake.
                using (cancellationToken.Register(tcp.Close))
                {
                    await tcp.ConnectAsync(options.Host, options.Port).ConfigureAwait(false);
                    Stream stream = tcp.GetStream();
                    if (options.UseTls)
                    {
                        var ssl = new SslStream(stream, false);
                        await ssl.AuthenticateAsClientAsync(options.Host).ConfigureAwait(false);
                        stream = ssl;
                    }
                    var connAck = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                    lock (_sync)
                    {
                        _tcp = tcp;
                        _stream = stream;
                    }
                    _ = ReadLoopAsync(tcp, stream, connAck);
                    await SendAsync(Connect, EncodeConnect(options), cancellationToken).ConfigureAwait(false);
                    var code = (await WaitAsync(connAck.Task, cancellationToken).ConfigureAwait(false))[1];
                    if (code != 0)
                    {
                        reason = code < ConnectRefusals.Length ? ConnectRefusals[code] : MqttClientDisconnectReason.UnspecifiedError;
                        throw new MqttCommunicationException($"Connecting with the MQTT broker failed ({reason}).");
                    }
                }
            }
            catch (Exception exception)
            {
                tcp.Close();
                await RaiseAsync(DisconnectedAsync, new MqttClientDisconnectedEventArgs(false, reason, exception)).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                throw;
            }
            lock (_sync)
            {
                _lastReceived = Environment.TickCount;
                _connected = true;
                if (options.KeepAlivePeriod > TimeSpan.Zero)
                {
                    _keepAlive = new Timer(KeepAlive, tcp, options.KeepAlivePeriod, options.KeepAlivePeriod);
                }
            }
            await RaiseAsync(ConnectedAsync, new MqttClientConnectedEventArgs()).ConfigureAwait(false);
        }

        public Task ReconnectAsync(CancellationToken cancellationToken = default)
        {
            if (Options == null)
            {
                throw new InvalidOperationException("The MQTT client was never connected.");
            }
            return ConnectAsync(Options, cancellationToken);
        }

        public async Task DisconnectAsync()
        {
            var tcp = _tcp;
            if (!_connected)
            {
                return;
            }
            try
            {
                await SendAsync(Disconnect, new List<byte>(), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The link is closed below either way.
            }
            await CloseAsync(tcp, MqttClientDisconnectReason.NormalDisconnection, null).ConfigureAwait(false);
        }

        public async Task<MqttClientSubscribeResult> SubscribeAsync(MqttClientSubscribeOptions options, CancellationToken cancellationToken = default)
        {
            var id = NextPacketId();
            var body = new List<byte> { (byte)(id >> 8), (byte)id };
            foreach (var filter in options.TopicFilters)
            {
                WriteString(body, filter.Topic);
                body.Add(0);
            }
            var subAck = await RequestAsync(Subscribe, SubAck, id, body, cancellationToken).ConfigureAwait(false);
            var items = options.TopicFilters.Select((filter, i) => new MqttClientSubscribeResultItem { TopicFilter = filter, ResultCode = (MqttClientSubscribeResultCode)subAck[i + 2] });
            return new MqttClientSubscribeResult { PacketIdentifier = id, Items = items.ToList() };
        }

        public async Task<MqttClientPublishResult> PublishAsync(MqttApplicationMessage applicationMessage, CancellationToken cancellationToken = default)
        {
            var qos = (int)applicationMessage.QualityOfServiceLevel;
            if (qos > 1)
            {
                throw new NotSupportedException("This MQTT client publishes at QoS 0 or 1 only.");
            }
            var header = (byte)(Publish << 4 | qos << 1 | (applicationMessage.Retain ? 1 : 0));
            var body = new List<byte>();
            WriteString(body, applicationMessage.Topic);
            if (qos == 0)
            {
                body.AddRange(applicationMessage.Payload);
                await SendAsync(header, body, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                var id = NextPacketId();
                body.Add((byte)(id >> 8));
                body.Add((byte)id);
                body.AddRange(applicationMessage.Payload);
                await RequestAsync(header, PubAck, id, body, cancellationToken).ConfigureAwait(false);
            }
            return new MqttClientPublishResult();
        }

        /// <summary>Drops the link without DISCONNECT, so the broker publishes the will; raises no event.</summary>
        public void Dispose()
        {
            _disposed = true;
            CloseAsync(_tcp, MqttClientDisconnectReason.NormalDisconnection, null).GetAwaiter().GetResult();
            _tcp?.Close();
        }

        private ushort NextPacketId() => (ushort)(Interlocked.Increment(ref _packetId) % 65535 + 1);

        private async Task<byte[]> RequestAsync(byte header, int ackType, ushort id, List<byte> body, CancellationToken cancellationToken)
        {
            var ack = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            var key = ackType << 16 | id;
            _acks[key] = ack;
            try
            {
                await SendAsync(header, body, cancellationToken).ConfigureAwait(false);
                return await WaitAsync(ack.Task, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _acks.TryRemove(key, out _);
            }
        }

        /// <summary>Waits for a broker answer, at most Options.Timeout.</summary>
        private async Task<byte[]> WaitAsync(Task<byte[]> answer, CancellationToken cancellationToken)
        {
            using (var delay = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                var first = await Task.WhenAny(answer, Task.Delay(Options.Timeout, delay.Token)).ConfigureAwait(false);
                delay.Cancel();
                if (first != answer)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new MqttCommunicationTimedOutException();
                }
                return await answer.ConfigureAwait(false);
            }
        }

        private async Task SendAsync(byte header, List<byte> body, CancellationToken cancellationToken)
        {
            var stream = _stream;
            if (stream == null || (header != Connect && !_connected))
            {
                throw new MqttCommunicationException("The MQTT client is not connected.");
            }
            var packet = new List<byte>(body.Count + 5) { header };
            var length = body.Count;
            do
            {
                var digit = (byte)(length % 128);
                length /= 128;
                packet.Add(length > 0 ? (byte)(digit | 0x80) : digit);
            }
            while (length > 0);
            packet.AddRange(body);
            var bytes = packet.ToArray();
            await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                await stream.FlushAsync().ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        private async Task ReadLoopAsync(TcpClient tcp, Stream stream, TaskCompletionSource<byte[]> connAck)
        {
            Exception error;
            try
            {
                while (true)
                {
                    var header = (await ReadAsync(stream, 1).ConfigureAwait(false))[0];
                    int length = 0, multiplier = 1;
                    byte digit;
                    do
                    {
                        digit = (await ReadAsync(stream, 1).ConfigureAwait(false))[0];
                        length += (digit & 0x7F) * multiplier;
                        multiplier *= 128;
                    }
                    while ((digit & 0x80) != 0);
                    var body = await ReadAsync(stream, length).ConfigureAwait(false);
                    Volatile.Write(ref _lastReceived, Environment.TickCount);
                    var type = header >> 4;
                    if (type == ConnAck)
                    {
                        connAck.TrySetResult(body);
                    }
                    else if (type == Publish)
                    {
                        var topicLength = body[0] << 8 | body[1];
                        // Subscriptions ask for QoS 0, so the broker sends no QoS 1 or 2 message to answer; a packet
                        // identifier is still skipped if one is present.
                        var start = 2 + topicLength + (((header >> 1) & 3) > 0 ? 2 : 0);
                        var message = new MqttApplicationMessage { Topic = Encoding.UTF8.GetString(body, 2, topicLength), Payload = body.Skip(start).ToArray() };
                        await RaiseAsync(ApplicationMessageReceivedAsync, new MqttApplicationMessageReceivedEventArgs(message)).ConfigureAwait(false);
                    }
                    else if ((type == PubAck || type == SubAck) && _acks.TryRemove(type << 16 | body[0] << 8 | body[1], out var ack))
                    {
                        ack.TrySetResult(body);
                    }
                }
            }
            catch (Exception exception)
            {
                error = exception;
            }
            connAck.TrySetException(new MqttCommunicationException("The MQTT broker closed the connection.", error));
            await CloseAsync(tcp, MqttClientDisconnectReason.UnspecifiedError, error).ConfigureAwait(false);
        }

        private static async Task<byte[]> ReadAsync(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = await stream.ReadAsync(buffer, read, count - read).ConfigureAwait(false);
                if (n == 0)
                {
                    throw new EndOfStreamException("The MQTT broker closed the connection.");
                }
                read += n;
            }
            return buffer;
        }

        /// <summary>Sends PINGREQ every keep-alive period; no packet for 1.5 periods closes the link.</summary>
        private void KeepAlive(object state)
        {
            if (unchecked(Environment.TickCount - Volatile.Read(ref _lastReceived)) > Options.KeepAlivePeriod.TotalMilliseconds * 1.5)
            {
                _ = CloseAsync((TcpClient)state, MqttClientDisconnectReason.KeepAliveTimeout, new MqttCommunicationTimedOutException());
                return;
            }
            SendAsync(PingReq, new List<byte>(), CancellationToken.None).ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>Ends the connection of <paramref name="tcp"/> once, if it is still the current one.</summary>
        private Task CloseAsync(TcpClient tcp, MqttClientDisconnectReason reason, Exception exception)
        {
            lock (_sync)
            {
                if (tcp == null || tcp != _tcp || !_connected)
                {
                    return Task.CompletedTask;
                }
                _connected = false;
                _keepAlive?.Dispose();
                _keepAlive = null;
            }
            tcp.Close();
            foreach (var key in _acks.Keys)
            {
                if (_acks.TryRemove(key, out var ack))
                {
                    ack.TrySetException(new MqttCommunicationException("The MQTT connection was closed.", exception));
                }
            }
            return _disposed ? Task.CompletedTask : RaiseAsync(DisconnectedAsync, new MqttClientDisconnectedEventArgs(true, reason, exception));
        }

        private static async Task RaiseAsync<T>(Func<T, Task> handler, T args)
        {
            if (handler == null)
            {
                return;
            }
            foreach (Func<T, Task> each in handler.GetInvocationList())
            {
                try
                {
                    await each(args).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // A failing handler must not stop the client.
                }
            }
        }

        private static List<byte> EncodeConnect(MqttClientOptions options)
        {
            var body = new List<byte>();
            WriteString(body, "MQTT");
            body.Add((byte)MqttProtocolVersion.V311);
            var flags = options.CleanSession ? 0x02 : 0;
            if (options.WillTopic != null)
            {
                flags |= 0x04 | (int)options.WillQualityOfServiceLevel << 3 | (options.WillRetain ? 0x20 : 0);
            }
            flags |= (options.UserName != null ? 0x80 : 0) | (options.Password != null ? 0x40 : 0);
            body.Add((byte)flags);
            var keepAlive = (int)options.KeepAlivePeriod.TotalSeconds;
            body.Add((byte)(keepAlive >> 8));
            body.Add((byte)keepAlive);
            WriteString(body, options.ClientId ?? "");
            if (options.WillTopic != null)
            {
                WriteString(body, options.WillTopic);
                WriteBytes(body, options.WillPayload ?? new byte[0]);
            }
            if (options.UserName != null)
            {
                WriteString(body, options.UserName);
            }
            if (options.Password != null)
            {
                WriteString(body, options.Password);
            }
            return body;
        }

        private static void WriteString(List<byte> body, string value) => WriteBytes(body, Encoding.UTF8.GetBytes(value));

        private static void WriteBytes(List<byte> body, byte[] value)
        {
            body.Add((byte)(value.Length >> 8));
            body.Add((byte)value.Length);
            body.AddRange(value);
        }
    }
}
