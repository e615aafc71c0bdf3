using System;
using System.IO;

namespace Miletia.ManagerMqtt
{
    /// <summary>
    /// Defines the local MQTT broker configuration
    /// </summary>
    public class LocalBrokerConfiguration : BrokerConfiguration
    {
        /// <summary>
        /// Gets the Dns name of the local MQTT broker
        /// </summary>
        public String Dns { get; set; }
        /// <summary>
        /// Gets the EMQX broker SSL port
        /// </summary>
        public int SslPort { get; set; }

        /// <summary>
        /// Gets the EMQX broker WSS port
        /// </summary>
        public int WssPort { get; set; }

        /// <summary>
        /// Gets the WebSocket path for the WSS end point
        /// </summary>
        public String WssPath { get; set; }

        /// <summary>
        /// Gets the MQTT broker SSL end point
        /// </summary>
        public override string SslEndPoint
        {
            // Formats as "dns:port", for example Dns "broker.local" and SslPort 8883 give
            // "broker.local:8883". A port of 0 means the port key was missing, blank or out of
            // range.
            get { return String.Format("{0}:{1}", Dns, SslPort); }
        }

        /// <summary>
        /// Gets the MQTT broker WSS end point 
        /// </summary>
        public override string WssEndPoint
        {
            get
            {
                // WssPath must be set before this getter is read. A leading slash is kept as is,
                // and a missing one is added, so "mqtt" and "/mqtt" on port 8084 both give
                // "host:8084/mqtt".
                if (WssPath.StartsWith("/"))
                {
                    return String.Format("{0}:{1}{2}", Dns, WssPort, WssPath);
                }

                return String.Format("{0}:{1}/{2}", Dns, WssPort, WssPath);
            }
        }

        /// <summary>
        /// Gets the EMQX broker SSL Key File
        /// </summary>
        public FileInfo SslKeyFile { get; set; }

        /// <summary>
        /// Gets the EMQX broker SSl Certificate File
        /// </summary>
        public FileInfo SslCertFile { get; set; }

        /// <summary>
        /// Gets the EMQX broker SSL CA Certificate file
        /// </summary>
        public FileInfo SslCaCertFile { get; set; }

        /// <summary>
        /// Gets the EMQX broker WSS Key File
        /// </summary>
        public FileInfo WssKeyFile { get; set; }

        /// <summary>
        /// Gets the EMQX broker WSS Certificate File
        /// </summary>
        public FileInfo WssCertFile { get; set; }

        /// <summary>
        /// Gets the EMQX brokers WSS CA Certificate file
        /// </summary>
        public FileInfo WssCaCertFile { get; set; }
    }
}
