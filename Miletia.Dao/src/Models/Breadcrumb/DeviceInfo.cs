/*
 * Serializable grid row describing one device by its agent identifier, operating system family,
 * machine name and IP address.
 */
using System;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Dao.Grids;

namespace Miletia.Dao.Models.Breadcrumb
{
    [Serializable]
    public class DeviceInfo : IGridModel
    {
        public Guid AgentIdentifier { get; set; }
        public OSFamily OSFamily { get; set; }
        public string MachineName { get; set; }
        public string IpAddress { get; set; }
    }
}
