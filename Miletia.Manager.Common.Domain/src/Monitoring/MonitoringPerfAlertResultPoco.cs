/*
 * Pairs one condition trigger with an untyped result value, stored as object.
 */
using System;

namespace Miletia.Manager.Common.Domain.Monitoring
{
    [Serializable]
    public class MonitoringPerfAlertResultPoco : Common.Entity
    {
        #region Public Properties

        public virtual ConditionTriggerPoco ConditionTrigger { get; set; }

        public virtual object Result { get; set; }

        #endregion Public Properties
    }
}
