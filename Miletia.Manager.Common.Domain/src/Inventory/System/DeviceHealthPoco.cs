/*
 * Health figures for a device: free disk space, average CPU and RAM use, a SMART status and a
 * state. The numbers allow ordered comparisons in reporting.
 */
using System;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.System
{
    [Serializable]
    public class DeviceHealthPoco : Entity
    {
        [ReportingOperators(new[] { "Equals", "GreaterThan", "LessThan" })]
        public virtual Int64 AvailableFreeSpace { get; set; }

        [ReportingOperators(new[] { "Equals", "GreaterThan", "LessThan" })]
        public virtual Int32 AverageCpuConsumption { get; set; }

        [ReportingOperators(new[] { "Equals", "GreaterThan", "LessThan" })]
        public virtual Int32 AverageRamConsumption { get; set; }

        /// <summary>
        /// SmartStatus allows only exact matching, not Like.
        /// </summary>
        [ReportingOperators(new[] { "Equals" })]
        public virtual String SmartStatus { get; set; }

        /// <summary>
        /// State has no reporting attribute.
        /// </summary>
        public virtual String State { get; set; }
    }
}
