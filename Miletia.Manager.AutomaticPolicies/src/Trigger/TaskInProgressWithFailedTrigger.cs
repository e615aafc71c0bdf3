/*
 * Lets an in-progress-with-failures task event through only when Task.GroupNotification is neither
 * null nor empty. RunOnce returns null, so no one-off run data is built.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Dao;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    public class TaskInProgressWithFailedTrigger : ITriggerSettings<TaskInProgressWithFailedData>
    {
        public bool IsRunNeeded(DaoTransaction transaction, ref TaskInProgressWithFailedData triggerData)
        {
            return !String.IsNullOrEmpty(triggerData.Task.GroupNotification);
        }

        public TaskInProgressWithFailedData RunOnce(DaoTransaction transaction, int recipeId)
        {
            return null;
        }
    }
}
