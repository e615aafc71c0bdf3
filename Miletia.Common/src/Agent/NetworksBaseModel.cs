/*
 * Network models for an agent. NetworksBaseModel is a list of NetworkBaseModel entries that also
 * carries its own message number, text and parameters. Each entry holds IP, netmask, MAC, network
 * address, hostname and a setting id.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Models;

namespace Miletia.Common.Agent
{
    [Serializable]
    public class NetworksBaseModel : List<NetworkBaseModel>, IModelList<NetworkBaseModel>
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }
    }

    [Serializable]
    public class NetworkBaseModel : HardwareModel
    {
        public string IpAddress { get; set; }
        public string Netmask { get; set; }
        public string MacAddress { get; set; }
        public string NetworkAddress { get; set; }
        public string Hostname { get; set; }
        public string SettingId { get; set; }
        /// <summary>
        /// Implements the abstract Message of HardwareModel as a plain auto-property.
        /// </summary>
        public override string Message { get; set; }
    }
}
