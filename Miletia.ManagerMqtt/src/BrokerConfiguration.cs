using System;

namespace Miletia.ManagerMqtt
{
    /// <summary>
    /// Defines the MQTT broker configuration
    /// </summary>
    public class BrokerConfiguration
    {
        /// <summary>
        /// Gets the MQTT broker SSL end point
        /// </summary>
        public virtual String SslEndPoint { get; set; }

        /// <summary>
        /// Gets the MQTT broker WSS end point 
        /// </summary>
        public virtual String WssEndPoint { get; set; }
    }
}
