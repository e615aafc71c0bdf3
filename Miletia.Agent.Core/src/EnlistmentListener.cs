using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Miletia.Common.Enlistment;
using Miletia.Common.Logging;

namespace Miletia.Agent.Core
{
    /// <summary>
    /// Listens on the agent's enlistment port for a manager's discovery datagram (the Enlistment
    /// that Miletia.Manager's EnlistmentManager.Discover sends, binary serialized) and enlists with the manager
    /// it names, then says hello to it.
    /// </summary>
    public class EnlistmentListener : IDisposable
    {
        private readonly AgentService service;
        private readonly UdpClient udpClient;
        private readonly ILogger logger;

        public EnlistmentListener(AgentService service, int port)
        {
            this.service = service;
            logger = Logger.GetLogger(this);
            udpClient = new UdpClient(port);
            new Thread(Listen) { Name = "Miletia.Enlistment.Listener", IsBackground = true }.Start();
            logger.Info("Listen for the managers' discovery on port {0}", port);
        }

        private void Listen()
        {
            while (true)
            {
                var sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] datagram;
                try
                {
                    datagram = udpClient.Receive(ref sender);
                }
                catch (Exception)
                {
                    // Disposed: the agent stops.
                    return;
                }
                try
                {
                    Enlistment enlistment;
                    using (var stream = new MemoryStream(datagram))
                    {
                        enlistment = (Enlistment)new BinaryFormatter { Binder = new EnlistmentBinder() }.Deserialize(stream);
                    }
                    // The manager's address is its external address when it has one, else the host of
                    // its URL, else the one the datagram came from.
                    var host = !string.IsNullOrEmpty(enlistment.Ip) ? enlistment.Ip
                        : Uri.TryCreate(enlistment.Path, UriKind.Absolute, out var path) && path.Host.Length > 0 ? path.Host
                        : sender.Address.ToString();
                    logger.Info("Discovered by the manager {0}:{1}", host, enlistment.PortSSL);
                    if (service.EnlistAgent(host, enlistment.PortSSL))
                    {
                        service.RefreshServer();
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Unable to enlist with the manager that sent a datagram from " + sender, ex);
                }
            }
        }

        public void Dispose()
        {
            udpClient.Close();
        }

        /// <summary>
        /// The datagram comes from the network: only an Enlistment is read from it.
        /// </summary>
        private sealed class EnlistmentBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(Enlistment).FullName)
                {
                    return typeof(Enlistment);
                }
                if (typeName == typeof(Guid).FullName)
                {
                    return typeof(Guid);
                }
                throw new SerializationException("Unexpected type in an enlistment datagram: " + typeName);
            }
        }
    }
}
