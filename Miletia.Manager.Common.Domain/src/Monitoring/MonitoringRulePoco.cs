/*
 * Monitoring rule entity: a named, guid-identified set of condition triggers with enablement,
 * alert level and type, check frequency, expiry and ticket options, granted to manual groups
 * through IGrantable.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Models;
using Miletia.Common.Monitoring;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.Common.Domain.Monitoring
{
    [Serializable]
    public class MonitoringRulePoco : Common.Entity, IGrantable
    {
        #region Constructors

        /// <summary>
        /// Both lists start empty, so triggers and granted groups can be added at once.
        /// </summary>
        public MonitoringRulePoco()
        {
            ConditionTriggers = new List<ConditionTriggerPoco>();
            GroupsGranted     = new List<GroupManual>();
        }

        #endregion Constructors

        #region Public Properties

        public virtual Guid Guid { get; set; }

        public virtual string Name { get; set; }

        public virtual DateTime DateStart { get; set; }

        /// <summary>
        /// Each ConditionTriggerPoco carries its own check frequency and required count, separate
        /// from the rule's FrequencyValue and FrequencyUnit.
        /// </summary>
        public virtual IList<ConditionTriggerPoco> ConditionTriggers { get; set; }

        public virtual IList<GroupManual> GroupsGranted { get; set; }

        public virtual TemplatePoco Template { get; set; }

        public virtual bool Enabled { get; set; }

        public virtual bool EvaluateOr { get; set; }

        public virtual MonitorRuleAlertLevel AlertLevel { get; set; }

        public virtual MonitorRuleTypeAlert TypeAlert { get; set; }

        /// <summary>
        /// Read together with FrequencyUnit; the number alone carries no unit.
        /// </summary>
        public virtual int FrequencyValue { get; set; }

        public virtual MonitorRuleFrequencyUnit FrequencyUnit { get; set; }

        /// <summary>
        /// Seulement en FailureMode
        /// </summary>
        public virtual int DeviceFailureFrequencyValue { get; set; }

        /// <summary>
        /// Seulement en FailureMode
        /// </summary>
        public virtual MonitorRuleFrequencyUnit DeviceFailureFrequencyUnit { get; set; }

        public virtual bool Removed { get; set; }

        /// <summary>
        /// Stored as text; nothing in this class computes or checks it.
        /// </summary>
        public virtual string Md5Hash { get; set; }

        public virtual DateTime ExpirationTime { get; set; }

        public virtual bool GlpiOnOpening { get; set; }

        public virtual bool GlpiOnClosing { get; set; }

        #endregion Public Properties
    }
}
