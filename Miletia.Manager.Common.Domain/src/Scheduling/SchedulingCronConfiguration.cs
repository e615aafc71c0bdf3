/*
 * A scheduling configuration driven by a cron expression string, with the constant Discriminator
 * "CRON" for this subtype.
 */
using System;
using System.Runtime.Serialization;

namespace Miletia.Manager.Common.Domain.Scheduling
{
    [DataContract(Name = "cronConfiguration"), Serializable]
    public class SchedulingCronConfiguration : SchedulingConfiguration
    {
        public const string Discriminator = "CRON";

        #region Properties

        public virtual string CronExpression { get; set; }

        #endregion

    }
}
