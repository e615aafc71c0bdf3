/*
 * Display row for one online/offline rule: its group, enabled state and alert delay, and mail
 * settings for incident opening and closing. It also carries counts of monitored devices, excluded
 * Android devices and open incidents.
 */
using System;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Manager.Common.Domain.ViewModels.MonitoringViewModels
{
    public class OnOffRuleItemViewModel
    {
        public Int32 Id { get; set; }

        public String GroupName { get; set; }

        public Int32 GroupId { get; set; }

        public Boolean Enabled { get; set; }

        public Int32 AlertDelay { get; set; }

        public Boolean MailOnOpening { get; set; }

        public Boolean MailOnClosing { get; set; }

        public String OnOpeningGroupMail { get; set; }

        public String OnClosingGroupMail { get; set; }

        public Int32 MonitoredDevicesNbr { get; set; }

        public Int32 ExcludedAndroidDevicesNbr { get; set; }

        public Int32 OpenIncidentsNbr { get; set; }
    }
}
