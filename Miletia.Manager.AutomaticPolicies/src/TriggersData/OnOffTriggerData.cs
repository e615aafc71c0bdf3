/*
 * Carries incidents that were opened and closed, grouped in string-keyed lists, along with
 * separate counts of each. Its kind is fixed to OnOffChanged.
 */
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.ViewModels.MonitoringViewModels;
using System;
using System.Collections.Generic;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public class OnOffTriggerData  : ITriggerData
    {
        public int RecipeId { get; set; }
        public bool Hidden { get; set; }
        public TriggerType TriggerType {
            get { return TriggerType.OnOffChanged; }
        }

        /// <summary>
        /// There is no constructor, so both dictionaries are null until assigned.
        /// </summary>
        public IDictionary<string, List<OnOffIncidentItemViewModel>> OpenedIncidents { get; set; }

        public IDictionary<string, List<OnOffIncidentItemViewModel>> ClosedIncidents { get; set; }

        /// <summary>
        /// These counts are set on their own and are not computed from the dictionaries here.
        /// </summary>
        public int OpenedIncidentsNbr { get; set; }
        public int ClosedIncidentsNbr { get; set; }
    }
}
