/*
 * Holds three task trigger settings. TaskPublishedTrigger passes every publish event. The two
 * unpersisted-task triggers pass an event only when Task.GroupNotification is neither null nor
 * empty. All three return null from RunOnce, so none builds one-off run data for a recipe.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Dao;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    public class TaskPublishedTrigger : ITriggerSettings<TaskPublishedTriggerData>
    {
        public bool IsRunNeeded(DaoTransaction transaction, ref TaskPublishedTriggerData triggerData)
        {
            return true;
        }

        public TaskPublishedTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            return null;
        }
    }

    [Serializable]
    public class TaskUnpersistedFailedTrigger : ITriggerSettings<TaskUnpersistedFailedTriggerData>
    {
        /// <summary>
        /// A null or empty GroupNotification means the unpersisted-failed event is skipped.
        /// </summary>
        public bool IsRunNeeded(DaoTransaction transaction, ref TaskUnpersistedFailedTriggerData triggerData)
        {
            return !String.IsNullOrEmpty(triggerData.Task.GroupNotification);
        }

        public TaskUnpersistedFailedTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            return null;
        }
    }

    [Serializable]
    public class TaskUnpersistedTrigger : ITriggerSettings<TaskUnpersistedTriggerData>
    {
        public bool IsRunNeeded(DaoTransaction transaction, ref TaskUnpersistedTriggerData triggerData)
        {
            return !String.IsNullOrEmpty(triggerData.Task.GroupNotification);
        }

        public TaskUnpersistedTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            return null;
        }
    }
}
