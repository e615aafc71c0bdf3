/*
 * Condition settings that also carry an inventory property, held in conformityProperty.
 */
using Miletia.Manager.Conformity;

namespace Miletia.Manager.AutomaticPolicies.Conditions
{
    public interface IConditionInventorySettings : IConditionSettings, Miletia.Common.AutomaticPolicies.ISettings
    {
        InventoryProperty conformityProperty { get; set; }
    }
}
