/*
 * Lets a failed-task event through only when its task names a notification group, meaning
 * Task.GroupNotification is neither null nor empty. RunOnce returns null.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Dao;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    public class TaskFailedTrigger : ITriggerSettings<TaskFailedTriggerData>
    {
        public bool IsRunNeeded(DaoTransaction transaction, ref TaskFailedTriggerData triggerData)
        {
            return !String.IsNullOrEmpty(triggerData.Task.GroupNotification);
        }

        public TaskFailedTriggerData RunOnce(DaoTransaction transaction,int recipeId)
        {
            return null;
        }
    }
}
