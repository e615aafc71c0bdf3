using System;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Models
{
    /// <summary>
    /// One device of the enrollment views; property names match the projection aliases.
    /// </summary>
    public class AgentEnrollInfo
    {
        public int Id { get; set; }
        public Guid AgentIdentifier { get; set; }
        public bool Failure { get; set; }
        public bool Unenrolled { get; set; }
        public bool Removed { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public EnrollementState EnrollmentState { get; set; }
        public string WriteFilterType { get; set; }
        public string Hostname { get; set; }
        public string IpAddress { get; set; }
        public string MacAddress { get; set; }
        public string OperatingSystem { get; set; }
        public string Version { get; set; }
        public DateTime FirstView { get; set; }
        public DateTime? LastView { get; set; }
        public string Tag1 { get; set; }
        public string Tag2 { get; set; }
        public string Tag3 { get; set; }
        public string Tag4 { get; set; }
        public string Tag5 { get; set; }

        // Filled by the web manager's enrollment views, not by the projection.
        public string[] Groups { get; set; }
        public bool Selected { get; set; }
    }
}
