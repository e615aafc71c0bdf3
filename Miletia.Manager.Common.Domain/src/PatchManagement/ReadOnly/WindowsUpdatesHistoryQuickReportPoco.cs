using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Config.ReadOnly;

namespace Miletia.Manager.Common.Domain.PatchManagement.ReadOnly
{
    /// <summary>
    /// Enrolled device with its Windows Update history, for the quick report.
    /// </summary>
    public class WindowsUpdatesHistoryQuickReportPoco : AgentEnrolledBasePoco
    {
        public virtual string IpAddress { get; set; }

        public virtual string MacAddress { get; set; }

        public virtual IList<WindowsUpdatesHistoryEntryViewPoco> History { get; set; }
    }
}
