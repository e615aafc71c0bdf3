/*
 * Obsolete untyped trigger settings: arguments travel as a ref object array, and RunOnce receives
 * the action.
 */
using Miletia.Dao;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [System.Obsolete]
    public interface ITriggerSettings : Miletia.Common.AutomaticPolicies.ISettings
    {
        bool IsRunNeeded(ref object[] args);
        bool RunOnce(IActionSettings action, int recipeId);
    }
}
