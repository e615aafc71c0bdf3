/*
 * Links one update, by identifier and title, to one agent with its machine name and IP address.
 */
using System;

namespace Miletia.Dao.Models.PatchManagement.WindowsUpdate
{
    public class AgentUpdateModel
    {
        public Guid Identifier { get; set; }
        public string Title { get; set; }
        public Guid AgentIdentifier { get; set; }
        public string MachineName { get; set; }
        public string IpAddress { get; set; }
    }
}
