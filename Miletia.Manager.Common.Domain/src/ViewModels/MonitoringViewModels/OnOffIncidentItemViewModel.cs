/*
 * Display row for one online/offline incident. Each of the four dates appears both as a DateTime
 * and as a preformatted string. The row also carries the opening and closing reasons, an open
 * flag, the device's name and link, and a last pulse time. Nothing in this class keeps the two
 * date forms in step.
 */
using System;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Manager.Common.Domain.ViewModels.MonitoringViewModels
{
    public class OnOffIncidentItemViewModel
    {
        public Int32 Id { get; set; }

        public String DeviceName { get; set; }

        public String DeviceSingleLink { get; set; }

        public DateTime StartDate { get; set; }

        public String FormattedStartDate { get; set; }

        public DateTime StartDateOnDevice { get; set; }

        public String FormattedStartDateOnDevice { get; set; }

        public OnOffIncidentReason OpeningReason { get; set; }

        public DateTime EndDate { get; set; }

        public String FormattedEndDate { get; set; }

        public DateTime EndDateOnDevice { get; set; }

        public String FormattedEndDateOnDevice { get; set; }

        public OnOffIncidentReason ClosingReason { get; set; }

        public Boolean IsOpen { get; set; }

        public DateTime LastPulse { get; set; }
    }
}
