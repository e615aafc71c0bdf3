/*
 * Holds serializable settings for automatic-policy conditions. One class describes an inventory
 * check through an inventory property, inventory type, localization and condition type. The other
 * describes an item check through an item id, condition type and value. Both carry the group id
 * that places the condition in a condition group.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Conformity;

namespace Miletia.Manager.AutomaticPolicies.Conditions
{
    [Serializable]
    public class AutomaticPolicyConditionInventory : IConditionInventorySettings
    {
        
        public virtual InventoryProperty conformityProperty { get; set; }
        public virtual string InventoryType { get; set; }
        public virtual string InventoryLocalization { get; set; }
        public virtual ConditionType Type { get; set; }
        /// <summary>
        /// Unlike the other settings on this class, this property is not virtual, so subclasses or
        /// proxies cannot override it.
        /// </summary>
        public int ConditionGroupId { get; set; }

        public virtual bool Match(ITriggerData automaticPolicyData)
        {
            throw new NotImplementedException();
        }
    }

    [Serializable]
    public class AutomaticPolicyConditionItem : IConditionItemSettings
    {
        public int ItemId { get; set; }
        public ConditionType Type { get; set; }
        public virtual ConditionValue Value { get; set; }
		public int ConditionGroupId { get; set; }
        public virtual bool Match(ITriggerData automaticPolicyData)
        {
            throw new NotImplementedException();
        }
    }

}
