namespace Miletia.Manager.Common.Domain.Config
{
    using System;
    using Miletia.Common.Utils;
    using Miletia.Manager.Common.Domain.Common;

    /// <summary>
    /// Base class for write filter state. Subclasses add the fields specific to each filter kind.
    /// </summary>
    [Serializable]
    public class WriteFilterPoco : Entity
    {
        /// <summary>
        /// that's the last known enable/disable status that set by agent
        /// </summary>
        [NotReportingExportable]
        public virtual bool NextState { get; set; }

        /// <summary>
        /// Only exact match is offered for these reporting columns.
        /// </summary>
        [ReportingOperators("Equals")]
        public virtual bool Installed { get; set; }

        [ReportingOperators("Equals")]
        public virtual string Type { get; set; }
    }
}
