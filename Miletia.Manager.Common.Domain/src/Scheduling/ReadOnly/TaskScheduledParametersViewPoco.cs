/*
 * Read-only view that links a task, through the integer TaskPoco_Id, to the
 * ScheduledConfigurationViewPoco that schedules it. Configuration stays null until populated.
 */
using System.Runtime.Serialization;
using Miletia.Common.Roles;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Scheduling.ReadOnly
{
    [DataContract(Name = "taskScheduledView")]
    public class TaskScheduledParametersViewPoco : Entity
    {
        #region Properties

        public virtual int TaskPoco_Id { get; set; }

        public virtual ScheduledConfigurationViewPoco Configuration { get; set; }

        #endregion

        #region Constructor

        public TaskScheduledParametersViewPoco()
        {
        }

        #endregion
    }
}
