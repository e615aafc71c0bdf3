/*
 * A read-only view row linking an application's publisher, name and version to an agent's group
 * view through IAgentGroupViewEntity, plus an inventory id.
 */
using System;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config.ReadOnly;

namespace Miletia.Manager.Common.Domain.Inventory.ReadOnly
{
    [Serializable]
    public class ApplicationDataReadOnlyPoco : Entity, IAgentGroupViewEntity
    {
        public virtual string Publisher { get; set; }
        public virtual string Name { get; set; }
        public virtual string Version { get; set; }
        public virtual AgentGroupViewPoco AgentGroupView { get; set; }
        public virtual int InventoryId { get; set; }
    }
}
