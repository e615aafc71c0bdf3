namespace Miletia.Manager.Common.Domain.Monitoring
{
    /// <summary>
    /// Numbering starts at one, so zero matches no reason.
    /// </summary>
    public enum OnOffIncidentReason
    {
        DeviceStateChange = 1,
        DeviceGroupChange = 2,
        Period = 3,
        RuleEdition = 4,
        // Names of the on/off incident mail (Miletia.Manager.AutomaticPolicies): an incident opened or closed by the device
        // changing state ("responding" again or not), or at a period boundary while the device
        // was still not responding.
        DeviceResponding = DeviceStateChange,
        DeviceNotResponding = Period,
        DeviceGroupChanged = DeviceGroupChange,
        // Names of the on/off monitoring engine (Miletia.MonitoringEngine).
        DeviceStatusChanged = DeviceStateChange,
        RuleModified = RuleEdition,
        ExceptionPeriod = Period
    }
}
