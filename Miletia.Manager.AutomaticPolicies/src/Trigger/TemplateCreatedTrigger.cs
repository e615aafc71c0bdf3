using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Dao;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    /// <summary>
    /// Always runs when a template is created; RunOnce returns null because there is nothing to run
    /// on demand.
    /// </summary>
    [Serializable]
    public class TemplateCreatedTrigger : ITriggerSettings<TemplateCreatedTriggerData>
    {
        public bool IsRunNeeded(DaoTransaction transaction, ref TemplateCreatedTriggerData triggerData)
        {
            return true;
        }

        public TemplateCreatedTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            return null;
        }
    }
}
