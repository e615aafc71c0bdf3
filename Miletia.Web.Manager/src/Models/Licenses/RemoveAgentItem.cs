using System;

namespace Miletia.Web.Manager.Models.Licenses
{
    /// <summary>
    /// A device chosen for removal, kept in the confirmation token until the password is given.
    /// </summary>
    public class RemoveAgentItem
    {
        public RemoveAgentItem(Guid agentIdentifier, bool isLegacy)
        {
            AgentIdentifier = agentIdentifier;
            IsLegacy = isLegacy;
        }

        public Guid AgentIdentifier { get; set; }
        public bool IsLegacy { get; set; }
    }
}
