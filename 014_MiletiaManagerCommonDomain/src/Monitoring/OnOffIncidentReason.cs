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
        RuleEdition = 4
    }
}
