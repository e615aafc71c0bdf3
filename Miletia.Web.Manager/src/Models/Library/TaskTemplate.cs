using System;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Web.Manager.Models.Library
{
    /// <summary>
    /// A task template as the library page shows it; lists sort by name.
    /// </summary>
    public class TaskTemplate : IComparable<TaskTemplate>
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Category Category { get; set; }
        public string Description { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime? LastPublicationDate { get; set; }
        public int LastPublisherId { get; set; }
        public PublisherType LastPublisherType { get; set; }
        public string LastPublisher { get; set; }
        public int NbCommands { get; set; }
        public int NbMonitoringRules { get; set; }
        public int NbAutomaticPolicies { get; set; }
        public bool IsFavorite { get; set; }
        public bool ScopeFullAccess { get; set; }
        public string[] Commands { get; set; }
        public MonitoringRule[] MonitoringRules { get; set; }
        public AutomaticPolicy[] AutomaticPolicies { get; set; }
        public int[] ApplicationScope { get; set; }

        public int CompareTo(TaskTemplate other)
        {
            return other == null ? 1 : string.Compare(Name, other.Name, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
