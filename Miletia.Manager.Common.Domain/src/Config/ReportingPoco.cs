namespace Miletia.Manager.Common.Domain.Config
{
    using System;
    using Miletia.Common.Update;
    using Miletia.Common.Utils;
    using Miletia.Manager.Common.Domain.Common;
    using Miletia.Manager.Common.Domain.WebManager;

    /// <summary>
    /// Poco used to persist a reporting
    /// </summary>
    [Serializable]
    public class ReportingPoco : Entity, IUpdatablePoco
    {
        /// <summary>
        /// Author of reporting or null if reporting was made internally by updates
        /// </summary>
        public virtual UserPoco User { get; set; }

        /// <summary>
        /// this indicates if this report is shared with another user
        /// </summary>
        public virtual bool Share { get; set; }

        /// <summary>
        /// name given by the user for this report
        /// </summary>
        public virtual string Name { get; set; }

        /// <summary>
        /// Marks a report used to build the device list rather than a standalone report.
        /// </summary>
        public virtual bool ForDevicesList { get; set; }

        /// <summary>
        /// a string representation of the Reporting Query without all the properties not need to persist
        /// </summary>
        public virtual IReportingQuery Query { get; set; }

        /// <summary>
        /// Builds a new report carrying the same values but no Id. User, Query and the other
        /// references point to the same objects rather than copies.
        /// </summary>
        public virtual IUpdatedPoco Update()
        {
            return new ReportingPoco { User = this.User, Share = this.Share, Name = this.Name, ForDevicesList = this.ForDevicesList, Query = this.Query };
        }
    }
}
