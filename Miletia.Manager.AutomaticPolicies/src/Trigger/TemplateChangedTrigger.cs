using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Dao;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    /// <summary>
    /// Always runs when a template changes; RunOnce returns null because there is nothing to run on
    /// demand.
    /// </summary>
    [Serializable]
    public class TemplateChangedTrigger : ITriggerSettings<TemplateChangedTriggerData>
    {
        public bool IsRunNeeded(DaoTransaction transaction, ref TemplateChangedTriggerData triggerData)
        {
            return true;
        }

        public TemplateChangedTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            return null;
        }
    }
}
