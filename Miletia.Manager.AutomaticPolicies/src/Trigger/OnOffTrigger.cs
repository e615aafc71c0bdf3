/*
 * Accepts every online/offline event: IsRunNeeded returns true without reading the transaction or
 * the trigger data. RunOnce returns null, so no one-off run data is built for a recipe.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    public class OnOffTrigger : ITriggerSettings<OnOffTriggerData>
    {
        public OnlineOfflineRulePoco OnOffRule { get; set; }

        public bool IsRunNeeded(DaoTransaction transaction, ref OnOffTriggerData triggerData)
        {
            return true;
        }

        public OnOffTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            return null;
        }
    }
}
