/*
 * Abstract base for settings entities tied to one manual group; the back-reference is excluded
 * from data-contract serialization.
 */
using System;
using System.Runtime.Serialization;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Groups
{
    [Serializable]
    public abstract class GroupSettingsPoco : Common.Entity
    {
        [NotReportingExportable]
        [IgnoreDataMember]
        public virtual GroupManual Group { get; set; }
    }
}
