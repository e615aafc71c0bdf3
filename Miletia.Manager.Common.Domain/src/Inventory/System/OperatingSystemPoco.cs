/*
 * Operating-system details for a device: name with service pack, product id, build number, name,
 * architecture and feature-update version. Each property allows Equals and Like in reporting. The
 * type adds no equality override.
 */
using System;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.System
{
    [Serializable]
    public class OperatingSystemPoco : Entity
    {
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string OsAndSp { get; set; }
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string ProductId { get; set; }
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string BuildNumber { get; set; }
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string OsName { get; set; }
        /// <summary>
        /// Architecture is the one enum-typed property here; it carries the same operator list as
        /// the strings.
        /// </summary>
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual OsArchitecture Architecture { get; set; }
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string FeatureUpdateVersion { get; set; }
    }
}
