/*
 * Condition settings: Match tests trigger data against the condition, which also records its type
 * and group id.
 */
using Miletia.Common.AutomaticPolicies;

namespace Miletia.Manager.AutomaticPolicies.Conditions
{
    public interface IConditionSettings : Miletia.Common.AutomaticPolicies.ISettings
    {
        bool Match(ITriggerData automaticPolicyData);

        ConditionType Type { get; set; }

        int ConditionGroupId { get; set; }
    }
}
