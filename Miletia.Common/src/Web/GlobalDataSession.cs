using System;
using System.Collections.Generic;

namespace Miletia.Common.Web
{
    /// <summary>
    /// Per-user data kept between requests: the devices the user selected and how many the last
    /// device list showed.
    /// </summary>
    public class GlobalDataSession
    {
        private readonly List<Guid> selectedAgents = new List<Guid>();

        public IList<Guid> SelectedAgents
        {
            get { return selectedAgents; }
        }

        public int ViewAgentsCount { get; set; }

        /// <summary>
        /// A device already selected is not added twice.
        /// </summary>
        public void AddSelectedAgent(Guid agentIdentifier)
        {
            if (!selectedAgents.Contains(agentIdentifier))
            {
                selectedAgents.Add(agentIdentifier);
            }
        }

        public void RemoveSelectedAgent(Guid agentIdentifier)
        {
            selectedAgents.Remove(agentIdentifier);
        }

        public void ClearSelectedAgents()
        {
            selectedAgents.Clear();
        }
    }
}
