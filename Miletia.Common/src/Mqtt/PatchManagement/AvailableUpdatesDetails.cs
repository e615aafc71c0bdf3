namespace Miletia.Common.Mqtt.PatchManagement
{
    /// <summary>
    /// Counts of the updates available to an agent. Stored as JSON; the reporting SQL reads these
    /// property names.
    /// </summary>
    public class AvailableUpdatesDetails
    {
        public int? SoftwareRecommended { get; set; }

        public int? SoftwareOptional { get; set; }

        public int? DriverRecommended { get; set; }

        public int? DriverOptional { get; set; }
    }
}
