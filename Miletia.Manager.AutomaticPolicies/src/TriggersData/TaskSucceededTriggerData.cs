/*
 * Carries a succeeded task with a recipe id and Hidden flag. It implements
 * ITaskTriggerNotification, and its kind is fixed to TaskSucceeded.
 */
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Tasks;
using System;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public class TaskSucceededTriggerData : ITaskTriggerData, ITaskTriggerNotification
    {
        #region Public Properties

        public int RecipeId { get; set; }
        public bool Hidden { get; set; }

        public TriggerType TriggerType
        {
            get { return TriggerType.TaskSucceeded; }
        }

        public TaskPoco Task { get; set; }

        #endregion
    }
}
