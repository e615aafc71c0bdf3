using System;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Manager.Common.Domain.PatchManagement
{
    /// <summary>
    /// Patch-management settings of a group: how often and at what time updates are checked, and
    /// how long a check may take.
    /// </summary>
    public class PatchManagementGroupSettingsPoco : GroupSettingsPoco
    {
        public virtual TimeSpan CheckUpdatesFrequency { get; set; }

        public virtual TimeSpan CheckUpdatesTime { get; set; }

        public virtual TimeSpan CheckUpdatesTimeout { get; set; }
    }
}
