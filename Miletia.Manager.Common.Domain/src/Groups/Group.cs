/*
 * Abstract base shared by all group kinds, holding a Name and a Position, each tagged with a
 * reporting attribute.
 */
using System;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Groups
{
    [Serializable]
    public abstract class Group : Entity, IGroup
    {
        [ReportingOperators("Equals", "Like")]
        public virtual string Name { get; set; }

        [NotReportingExportable]
        public virtual int Position { get; set; }
    }
}
