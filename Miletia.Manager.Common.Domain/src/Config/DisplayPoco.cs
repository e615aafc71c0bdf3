/*
 * Stores one device display state: Height, Width, Frequency, Color and an ExtendAction value. The
 * integer fields accept equality, like and greater/less-than reporting filters.
 */
namespace Miletia.Manager.Common.Domain.Config
{
    using System;
    using Miletia.Common.Models.DeviceConfiguration;
    using Miletia.Common.Utils;
    using Miletia.Manager.Common.Domain.Common;

    /// <summary>
    /// Class that represents a device Display state 
    /// </summary>
    [Serializable]
    public class DisplayPoco : Entity
    {
        [ReportingOperators("Equals", "Like", "GreaterThan", "LessThan")]
        public virtual int Height { get; set; }

        [ReportingOperators("Equals", "Like", "GreaterThan", "LessThan")]
        public virtual int Width { get; set; }

        [ReportingOperators("Equals", "Like", "GreaterThan", "LessThan")]
        public virtual int Frequency { get; set; }

        [ReportingOperators("Equals", "Like", "GreaterThan", "LessThan")]
        public virtual int Color { get; set; }

        /// <summary>
        /// Only equality filtering is offered for this enum value.
        /// </summary>
        [ReportingOperators("Equals")]
        public virtual ExtendAction ExtendType { get; set; }
    }
}
