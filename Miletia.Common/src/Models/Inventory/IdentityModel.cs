using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// Device fingerprint answered to GenerateIdentityCommand; the agent copies it into its
    /// AgentIdentity.
    /// </summary>
    [Serializable]
    public class IdentityModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }
        public string Hostname { get; set; }
        public Guid SecurityIdentifier { get; set; }
        public NetworkCard[] NetworkCards { get; set; }
        public string Motherboard { get; set; }
        public string Bios { get; set; }
        public DiskDrive[] DiskDrives { get; set; }
        public Computer Computer { get; set; }
        public Version PreviousAgentVersion { get; set; }
    }
}
