/*
 * Obsolete inventory-change trigger whose IsRunNeeded and RunOnce always return false. Update
 * moves valueToWatch, valueExpected and condition into the ValueToWatch, ValueExpected and
 * Condition properties of a new AgentChangedTrigger. Its Obsolete attribute makes any compile-time
 * reference to this type an error.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Common.Update;
using Miletia.Dao.Utils;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    [Obsolete("", true)]
    public class TrigInventoryChanged : ITriggerSettings, IUpdatableTrigger
    {
        public string valueToWatch { get; set; }
        public string valueExpected { get; set; }
        public QueryUtils.ExpressionCondition condition { get; set; }

        public bool IsRunNeeded(ref object[] args)
        {
            return false;
        }

        public bool RunOnce(IActionSettings actionSettings, int recipeId)
        {
            return false;
        }

        public IUpdatedTrigger Update()
        {
            return new AgentChangedTrigger()
            {
                ValueToWatch = this.valueToWatch,
                ValueExpected = this.valueExpected,
                Condition = this.condition,
            };
        }
    }
}
