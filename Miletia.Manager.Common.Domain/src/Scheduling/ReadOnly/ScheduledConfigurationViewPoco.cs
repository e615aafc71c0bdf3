/*
 * Read-only projection of a scheduling configuration that exposes only its Guid Identifier and its
 * ScheduleType.
 */
using System;
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Scheduling.ReadOnly
{
    [DataContract(Name = "scheduledConfigurationView")]
    public class ScheduledConfigurationViewPoco : Entity
    {
        #region Properties

        public virtual Guid Identifier { get; set; }

        public virtual ScheduleType ScheduleType { get; set; }

        #endregion
    }
}
