/*
 * Online/offline rule for one group, referenced only by its int GroupId, with an alert delay, mail
 * options on opening and closing, and lists of periods and incidents.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Manager.Common.Domain.Monitoring
{
    [Serializable]
    public class OnlineOfflineRulePoco : Common.Entity
    {
        #region Constructors

        /// <summary>
        /// Periods and Incidents start empty; the two mail group id arrays are not set and stay
        /// null.
        /// </summary>
        public OnlineOfflineRulePoco()
        {
            Periods = new List<OnlineOfflinePeriodPoco>();
            Incidents = new List<IncidentOnOffPoco>();
        }

        #endregion Constructors

        #region Public Properties

        public virtual int GroupId { get; set; }

        public virtual bool Enabled { get; set; }

        public virtual int AlertDelay { get; set; }

        public virtual string[] OpenMailGroupsId { get; set; }

        public virtual string[] CloseMailGroupsId { get; set; }

        public virtual bool MailOnOpening { get; set; }

        public virtual bool MailOnClosing { get; set; }

        public virtual IList<OnlineOfflinePeriodPoco> Periods { get; set; }

        public virtual IList<IncidentOnOffPoco> Incidents { get; set; }

        #endregion Public Properties
    }
}
