// A replacement for the Fleck WebSocket server (not served here): the members Miletia.VncSecureEngine calls,
// with the WebSocket work handed to WebSocketSharp-netstandard.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public class WebSocketServer : IDisposable
    {
        private readonly Uri _location;
        private WebSocketSharp.Server.WebSocketServer _server;

        public WebSocketServer(string location, bool supportDualStack = true)
        {
            _location = new Uri(location);
            ListenerSocket = new ListenerSocketOptions();
        }

        public X509Certificate2 Certificate { get; set; }
        public SslProtocols EnabledSslProtocols { get; set; }
        public IEnumerable<string> SupportedSubProtocols { get; set; }
        public bool RestartAfterListenError { get; set; }
        public ISocket ListenerSocket { get; set; }

        /// <summary>Listens on the location given at construction; each new connection goes through config before it opens.</summary>
        public void Start(Action<IWebSocketConnection> config)
        {
            var secure = _location.Scheme == "wss";
            _server = new WebSocketSharp.Server.WebSocketServer(IPAddress.Parse(_location.Host), _location.Port, secure);
            if (secure)
            {
                _server.SslConfiguration.ServerCertificate = Certificate;
                if (EnabledSslProtocols != SslProtocols.None)
                    _server.SslConfiguration.EnabledSslProtocols = EnabledSslProtocols;
            }
            string protocol = null;
            if (SupportedSubProtocols != null)
                foreach (var p in SupportedSubProtocols) { protocol = p; break; }
            _server.AddWebSocketService<Behavior>(_location.AbsolutePath, () => new Behavior(config) { Protocol = protocol });
            _server.Start();
        }

        public void Dispose()
        {
            if (_server != null && _server.IsListening)
                _server.Stop();
            _server = null;
        }

        private class ListenerSocketOptions : ISocket
        {
            public bool NoDelay { get; set; }
        }

        private class ConnectionInfo : IWebSocketConnectionInfo
        {
            public Guid Id { get; } = Guid.NewGuid();
        }

        private class Behavior : WebSocketBehavior
        {
            private readonly Action<IWebSocketConnection> _config;
            private Connection _connection;

            public Behavior(Action<IWebSocketConnection> config)
            {
                _config = config;
            }

            protected override void OnOpen()
            {
                _connection = new Connection(this);
                _config(_connection);
                _connection.OnOpen?.Invoke();
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.IsBinary)
                    _connection?.OnBinary?.Invoke(e.RawData);
                else if (e.IsText)
                    _connection?.OnMessage?.Invoke(e.Data);
            }

            protected override void OnClose(CloseEventArgs e)
            {
                _connection?.OnClose?.Invoke();
            }

            protected override void OnError(ErrorEventArgs e)
            {
                _connection?.OnError?.Invoke(e.Exception ?? new Exception(e.Message));
            }

            public void SendBytes(byte[] data) { Send(data); }
            public void SendText(string data) { Send(data); }
            public bool IsOpen { get { return State == WebSocketState.Open; } }
            public void CloseSocket() { Sessions.CloseSession(ID); }
        }

        private class Connection : IWebSocketConnection
        {
            private readonly Behavior _behavior;

            public Connection(Behavior behavior)
            {
                _behavior = behavior;
            }

            public Action OnOpen { get; set; }
            public Action OnClose { get; set; }
            public Action<string> OnMessage { get; set; }
            public Action<byte[]> OnBinary { get; set; }
            public Action<Exception> OnError { get; set; }
            public IWebSocketConnectionInfo ConnectionInfo { get; } = new ConnectionInfo();
            public bool IsAvailable { get { return _behavior.IsOpen; } }
            public void Send(byte[] message) { _behavior.SendBytes(message); }
            public void Send(string message) { _behavior.SendText(message); }
            public void Close() { _behavior.CloseSocket(); }
        }
    }
}
