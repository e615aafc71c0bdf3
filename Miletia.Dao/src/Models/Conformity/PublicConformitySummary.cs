/*
 * Conformity counts for one template, plus a small device record with Id, hostname and IP.
 */
using System;

namespace Miletia.Dao.Models.Conformity
{
    public sealed class PublicConformitySummary
    {
        public int TemplateId { get; set; }

        public int TotalCount { get; set; }

        public int CompliantCount { get; set; }

        /// <summary>
        /// Multiplying by 100d forces floating-point division; 1 compliant of 3 gives 33.33, and a
        /// zero total gives 0 rather than dividing by zero.
        /// </summary>
        public double Percentage => TotalCount == 0 ? 0 : Math.Round(CompliantCount * 100d / TotalCount, 2);
    }

    public sealed class PublicConformityDevice
    {
        public int Id { get; set; }

        public string Hostname { get; set; }

        public string Ip { get; set; }
    }
}
