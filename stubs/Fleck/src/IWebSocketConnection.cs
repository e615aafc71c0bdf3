// A replacement for the Fleck WebSocket server (not served here): the members Miletia.VncSecureEngine calls,
// with the WebSocket work handed to WebSocketSharp-netstandard.
using System;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<byte[]> OnBinary { get; set; }
        Action<Exception> OnError { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        bool IsAvailable { get; }
        void Send(byte[] message);
        void Send(string message);
        void Close();
    }

    public interface IWebSocketConnectionInfo
    {
        Guid Id { get; }
    }

    public interface ISocket
    {
        /// <summary>Kept for callers; WebSocketSharp does not expose the listener's Nagle setting.</summary>
        bool NoDelay { get; set; }
    }
}
