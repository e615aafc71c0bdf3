/*
 * Carries a published task and who published it, as a type and an id. Unlike the failed, stopped
 * or succeeded task data, it does not implement ITaskTriggerNotification.
 */
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Tasks;
using System;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public class TaskPublishedTriggerData : ITaskTriggerData
    {
        #region Public Properties

        public int RecipeId { get; set; }
        public bool Hidden { get; set; }

        public TriggerType TriggerType
        {
            get { return TriggerType.TaskPublished; }
        }

        public TaskPoco Task { get; set; }
        /// <summary>
        /// PublisherType and PublisherId are separate values and are not checked against each other
        /// here.
        /// </summary>
        public PublisherType PublisherType { get; set; }
        public int PublisherId { get; set; }

        #endregion
    }
}
