/*
 * Input model for creating or editing an online/offline monitoring rule. It holds the rule id, its
 * group, an enabled flag, an alert delay, the weekly periods, and five opening and five closing
 * group-mail switches.
 */
using System;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Manager.Common.Domain.ViewModels.MonitoringViewModels
{
    public class CreateEditOnOffRuleViewModel
    {
        public Int32 Id { get; set; }

        public Int32 GroupId { get; set; }

        public Boolean Enabled { get; set; }

        public Int32 AlertDelay { get; set; }
        
        /// <summary>
        /// An array of weekly windows that stays null unless the caller sets it.
        /// </summary>
        public SimplifiedPeriod[] Periods { get; set; }
    
        public Boolean OnOpeningGroupMail1 { get; set; }

        public Boolean OnOpeningGroupMail2 { get; set; }

        public Boolean OnOpeningGroupMail3 { get; set; }

        public Boolean OnOpeningGroupMail4 { get; set; }

        public Boolean OnOpeningGroupMail5 { get; set; }

        public Boolean OnClosingGroupMail1 { get; set; }

        public Boolean OnClosingGroupMail2 { get; set; }

        public Boolean OnClosingGroupMail3 { get; set; }

        public Boolean OnClosingGroupMail4 { get; set; }

        public Boolean OnClosingGroupMail5 { get; set; }
    }
}
