using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Miletia.Server.Services.Tests
{
    /// <summary>
    /// Minimal SMTP server on 127.0.0.1 that accepts every message and keeps its recipients and raw
    /// data; recipients listed in Refused get a 550.
    /// </summary>
    internal sealed class SmtpListener : System.IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public SmtpListener()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public HashSet<string> Refused { get; } = new HashSet<string>();

        public List<KeyValuePair<string, string>> Messages { get; } = new List<KeyValuePair<string, string>>();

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
                    string recipient = null, line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var command = line.ToUpperInvariant();
                        if (command.StartsWith("RCPT TO:"))
                        {
                            recipient = line.Substring(8).Trim(' ', '<', '>');
                            writer.WriteLine(Refused.Contains(recipient) ? "550 no such user" : "250 ok");
                        }
                        else if (command == "DATA")
                        {
                            writer.WriteLine("354 go ahead");
                            var data = new StringBuilder();
                            while ((line = reader.ReadLine()) != null && line != ".")
                            {
                                data.AppendLine(line);
                            }
                            lock (Messages) Messages.Add(new KeyValuePair<string, string>(recipient, data.ToString()));
                            writer.WriteLine("250 queued");
                        }
                        else if (command == "QUIT")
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

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
