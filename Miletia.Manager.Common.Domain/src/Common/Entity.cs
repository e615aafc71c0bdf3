/*
 * Abstract base giving domain entities an integer Id, which is flagged as not exportable to
 * reporting.
 */
using System;
using Miletia.Common.Utils;

namespace Miletia.Manager.Common.Domain.Common
{
    [Serializable]
    public abstract class Entity : IEntity
    {
        [NotReportingExportable]
        public virtual int Id { get; set; }
    }
}
