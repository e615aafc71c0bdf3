/*
 * Condition settings that also carry an item id and a ConditionValue paired with it.
 */
using Miletia.Common.AutomaticPolicies;

namespace Miletia.Manager.AutomaticPolicies.Conditions
{
    public interface IConditionItemSettings : IConditionSettings, Miletia.Common.AutomaticPolicies.ISettings
    {
        int ItemId { get; set; }

        ConditionValue Value { get; set; }
    }
}
