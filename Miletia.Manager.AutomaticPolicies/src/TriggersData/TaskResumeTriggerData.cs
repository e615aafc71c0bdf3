/*
 * Carries a resumed task with a recipe id and Hidden flag. Its kind is always TaskResume, and it
 * does not implement ITaskTriggerNotification.
 */
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Tasks;
using System;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public class TaskResumeTriggerData : ITaskTriggerData
    {
        #region Public Properties

        public int RecipeId { get; set; }
        public bool Hidden { get; set; }

        public TriggerType TriggerType
        {
            get { return TriggerType.TaskResume; }
        }

        public TaskPoco Task { get; set; }

        #endregion
    }
}
