/*
 * Carries a failed task with a recipe id and Hidden flag. It also implements
 * ITaskTriggerNotification, and its kind is fixed to TaskFailed.
 */
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Tasks;
using System;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public class TaskFailedTriggerData : ITaskTriggerData, ITaskTriggerNotification
    {
        #region Public Properties

        public int RecipeId { get; set; }
        public bool Hidden { get; set; }

        public TriggerType TriggerType
        {
            get { return TriggerType.TaskFailed; }
        }

        public TaskPoco Task { get; set; }

        #endregion
    }
}
