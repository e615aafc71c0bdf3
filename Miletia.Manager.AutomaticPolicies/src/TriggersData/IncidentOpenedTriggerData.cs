/*
 * Carries an opened incident together with one monitoring alert. The trigger kind is always
 * IncidentOpened, because the getter has no setter.
 */
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Monitoring;
using System;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public class IncidentOpenedTriggerData : IIncidentTriggerData
    {
        #region Public Properties

        public int RecipeId { get; set; }
        public bool Hidden { get; set; }
        public IncidentManagementPoco Incident { get; set; }

        public TriggerType TriggerType
        {
            get { return TriggerType.IncidentOpened; }
        }

        /// <summary>
        /// A single alert is kept, unlike IncidentClosedTriggerData, which keeps only an alert
        /// count. Under [Serializable] this field is stored by its own name.
        /// </summary>
        private MonitoringAlertPoco _alert;
        public MonitoringAlertPoco Alert
        {
            get { return _alert; }
            set { _alert = value; }
        }

        #endregion
    }
}
