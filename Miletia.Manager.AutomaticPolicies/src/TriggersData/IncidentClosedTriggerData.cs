/*
 * Carries a closed incident with the number of its alerts and how long it lasted. The trigger kind
 * is fixed to IncidentClosed.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public class IncidentClosedTriggerData : IIncidentTriggerData
    {
        #region Public Properties

        public int RecipeId { get; set; }
        public bool Hidden { get; set; }
        public IncidentManagementPoco Incident { get; set; }

        public TriggerType TriggerType
        {
            get { return TriggerType.IncidentClosed; }
        }

        /// <summary>
        /// The explicit backing fields behave like auto-properties. Under [Serializable] they are
        /// stored under these field names.
        /// </summary>
        private int _alertsCount;
        public int AlertsCount
        {
            get { return _alertsCount; }
            set { _alertsCount = value; }
        }

        /// <summary>
        /// A TimeSpan can hold zero or negative values, and no range is enforced here.
        /// </summary>
        private TimeSpan _duration;
        public TimeSpan Duration
        {
            get { return _duration; }
            set { _duration = value; }
        }

        #endregion
    }
}
