/*
 * Rejects every task-resume event: IsRunNeeded always returns false without reading its arguments.
 * RunOnce returns null, so this trigger never asks for a run.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Dao;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    public class TaskResumeTrigger : ITriggerSettings<TaskResumeTriggerData>
    {
        public bool IsRunNeeded(DaoTransaction transaction, ref TaskResumeTriggerData triggerData)
        {
            return false;
        }

        public TaskResumeTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            return null;
        }
    }
}
