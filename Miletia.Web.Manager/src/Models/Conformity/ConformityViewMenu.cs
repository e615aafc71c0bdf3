using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Conformity;

namespace Miletia.Web.Manager.Models.Conformity
{
    /// <summary>
    /// The compliance page of a template or of one device: its tabs of properties with their
    /// results.
    /// </summary>
    public class ConformityViewMenu
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Category { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// The device the page shows, or null for a template.
        /// </summary>
        public int? AgentSingleId { get; set; }

        public ConformityTemplatePoco Template { get; set; }

        public IList<ConformityPropertyTab> ListOfTabs { get; set; }

        public bool ViewOnly { get; set; }

        public bool ViewSingle { get; set; }

        public List<string> RelativeDateTimeTranslation { get; set; }
    }
}
