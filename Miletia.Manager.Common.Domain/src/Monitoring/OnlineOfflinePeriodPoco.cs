using System;
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Monitoring
{
    /// <summary>
    /// Weekly period of a rule.
    /// </summary>
    [DataContract(Name = "onlineOfflinePeriod", Namespace = "domain.monitoring.manager.miletia")]
    [Serializable]
    public class OnlineOfflinePeriodPoco : Entity
    {


        #region Constructor

        public OnlineOfflinePeriodPoco()
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// OnOffRule Owner
        /// </summary>
        public virtual OnlineOfflineRulePoco Rule { get; set; }

        /// <summary>
        /// The start day in week
        /// </summary>
        public virtual DayOfWeek StartDay { get; set; }

        /// <summary>
        /// The time of the period
        /// </summary>
        public virtual DateTime StartTime { get; set; }
        /// <summary>
        /// The end day in week
        /// </summary>
        public virtual DayOfWeek EndDay { get; set; }

        /// <summary>
        /// The time of the period
        /// </summary>
        public virtual DateTime EndTime { get; set; }
    }
    #endregion
}
