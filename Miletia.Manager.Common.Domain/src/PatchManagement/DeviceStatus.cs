using System;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Common.Domain.PatchManagement
{
    /// <summary>
    /// Patch management status of one device; property names match the projection aliases, and
    /// the subquery values are null when the device has no such row.
    /// </summary>
    public class DeviceStatus
    {
        public Guid AgentIdentifier { get; set; }
        public string AgentVersion { get; set; }
        public OSFamily OSFamily { get; set; }
        public int? UpdatesAvailable { get; set; }
        public int? OptionalUpdatesAvailable { get; set; }
        public UpdatesCheckStatus? LastSearchSucceeded { get; set; }
        public bool? WindowsUpdateServiceDisabled { get; set; }
    }
}
