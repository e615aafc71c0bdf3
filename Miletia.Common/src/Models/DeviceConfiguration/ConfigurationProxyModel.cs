/*
 * Proxy settings: an enable flag, server and port strings, a Protocol value and a
 * ProxyOverrideLocal flag, beside the message fields.
 */
using System;

namespace Miletia.Common.Models.DeviceConfiguration
{
    [Serializable()]
    public class ConfigurationProxyModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public Boolean ProxyEnable { get; set; }

        public String ProxyServer { get; set; }

        /// <summary>
        /// A string, so no numeric port range is checked here.
        /// </summary>
        public String ProxyPort { get; set; }

        public Protocol ProxyProtocol { get; set; }

        public Boolean ProxyOverrideLocal { get; set; }        

        public String Message { get; set; }
    }
}
