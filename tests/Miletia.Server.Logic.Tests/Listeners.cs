using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Miletia.Server.Logic.Tests
{
    /// <summary>
    /// Loopback SMTP server that accepts every message and keeps its raw DATA.
    /// </summary>
    internal sealed class SmtpListener : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public SmtpListener()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public List<string> Messages { get; } = new List<string>();

        private async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch { return; }
                using (client)
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                    writer.WriteLine("220 localhost ready");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var command = line.ToUpperInvariant();
                        if (command.StartsWith("DATA"))
                        {
                            writer.WriteLine("354 end with .");
                            var data = new StringBuilder();
                            while ((line = reader.ReadLine()) != null && line != ".")
                            {
                                data.AppendLine(line);
                            }
                            lock (Messages) Messages.Add(data.ToString());
                            writer.WriteLine("250 queued");
                        }
                        else if (command.StartsWith("QUIT"))
                        {
                            writer.WriteLine("221 bye");
                            break;
                        }
                        else
                        {
                            writer.WriteLine("250 ok");
                        }
                    }
                }
            }
        }

        public void Dispose() => _listener.Stop();
    }

    /// <summary>
    /// Loopback HTTP server (on the port App.config points the code at) answering every request with
    /// a fixed status and body; keeps what it received.
    /// </summary>
    internal sealed class HttpStandIn : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly int _status;
        private readonly string _body;

        public HttpStandIn(int port, int status, string body = "")
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _status = status;
            _body = body;
            _listener.Start();
            Task.Run(Serve);
        }

        public List<KeyValuePair<string, string>> Requests { get; } = new List<KeyValuePair<string, string>>();

        private async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch { return; }
                using (client)
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.UTF8);
                    var requestLine = reader.ReadLine();
                    int length = 0;
                    string header;
                    while (!string.IsNullOrEmpty(header = reader.ReadLine()))
                    {
                        if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        {
                            length = int.Parse(header.Substring(15).Trim());
                        }
                    }
                    var content = new char[length];
                    var read = 0;
                    while (read < length)
                    {
                        read += reader.Read(content, read, length - read);
                    }
                    lock (Requests) Requests.Add(new KeyValuePair<string, string>(requestLine, new string(content)));
                    var payload = Encoding.UTF8.GetBytes(_body);
                    var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {_status} Status\r\nContent-Type: application/json\r\nContent-Length: {payload.Length}\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(payload, 0, payload.Length);
                }
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
