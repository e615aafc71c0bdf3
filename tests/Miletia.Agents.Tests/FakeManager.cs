using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using Miletia.Common.Serialization;

namespace Miletia.Agents.Tests
{
    /// <summary>
    /// Stands for the manager: an HTTPS listener on 127.0.0.1 answering Handler.ashx calls with
    /// what Answer returns (an int answers with that HTTP status).
    /// </summary>
    internal sealed class FakeManager : IDisposable
    {
        private HttpListener listener;
        private readonly List<KeyValuePair<string, object>> requests = new List<KeyValuePair<string, object>>();
        private readonly string folder = Path.Combine(Path.GetTempPath(), "fake-manager-" + Guid.NewGuid());
        private string listenerCertificate;

        public FakeManager(Func<string, object, object> answer) : this((Func<string, Wrapper, object>)((method, wrapper) => answer(method, wrapper?.Object)))
        {
        }

        /// <summary>
        /// Answers with what answer returns for the whole wrapper the agent sent.
        /// </summary>
        public FakeManager(Func<string, Wrapper, object> answer)
        {
            Directory.CreateDirectory(folder);
            CertificatePath = Path.Combine(folder, "cert.cer");
            // Mono's HttpListener takes the certificate of an https port from these two files.
            var monoCertificates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            Directory.CreateDirectory(monoCertificates);
            // About one RSA key in 30 that openssl makes is one Mono's listener can't do TLS with, and a port keeps
            // the first key it had: such a key is thrown away with its port.
            do
            {
                if (listener != null)
                {
                    Dispose(false);
                }
                Port = FreePort();
                Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 2 -subj /CN=127.0.0.1");
                Run("openssl", "x509 -in cert.pem -outform DER -out cert.cer");
                Run("openssl", "rsa -in key.pem -outform PVK -pvk-none -out key.pvk");
                listenerCertificate = Path.Combine(monoCertificates, Port + ".cer");
                File.Copy(CertificatePath, listenerCertificate, true);
                File.Copy(Path.Combine(folder, "key.pvk"), Path.ChangeExtension(listenerCertificate, ".pvk"), true);

                listener = new HttpListener();
                listener.Prefixes.Add($"https://127.0.0.1:{Port}/");
                listener.Start();
            }
            while (!Handshakes());
            new Thread(() => Serve(answer)) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        public string Url => $"https://127.0.0.1:{Port}";

        public string CertificatePath { get; }

        public object[] Received(string method)
        {
            lock (requests)
            {
                return requests.Where(r => r.Key == method).Select(r => r.Value).ToArray();
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool withFolder)
        {
            try
            {
                listener.Close();
            }
            catch (AggregateException)
            {
                // Mono's TLS stream refuses to end a connection whose answer an agent's request is
                // still being written on ("Invalid nested call"); the listener has stopped by then.
            }
            File.Delete(listenerCertificate);
            File.Delete(Path.ChangeExtension(listenerCertificate, ".pvk"));
            if (withFolder)
            {
                Directory.Delete(folder, true);
            }
        }

        private void Serve(Func<string, Wrapper, object> answer)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var method = context.Request.Url.Segments.Last().Trim('/');
                var wrapper = Serializer.GetSerializer().DeSerialize(context.Request.InputStream) as Wrapper;
                var payload = wrapper?.Object;
                var result = answer(method, wrapper);
                if (result is int status)
                {
                    context.Response.StatusCode = status;
                }
                else
                {
                    lock (requests)
                    {
                        requests.Add(new KeyValuePair<string, object>(method, payload));
                    }
                    var data = Serializer.GetSerializer().Serialize(new Wrapper(result));
                    context.Response.OutputStream.Write(data, 0, data.Length);
                }
                context.Response.Close();
            }
        }

        private void Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true }))
            {
                process.StandardError.ReadToEnd();
                process.WaitForExit();
            }
        }

        private bool Handshakes()
        {
            using (var client = new TcpClient("127.0.0.1", Port))
            using (var tls = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true))
            {
                try
                {
                    tls.AuthenticateAsClient("127.0.0.1");
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
