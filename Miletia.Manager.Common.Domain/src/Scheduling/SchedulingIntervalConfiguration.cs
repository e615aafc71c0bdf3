using System;
using System.Runtime.Serialization;

namespace Miletia.Manager.Common.Domain.Scheduling
{
    [DataContract(Name = "intervalConfiguration"), Serializable]
    public class SchedulingIntervalConfiguration : SchedulingConfiguration
    {
        /// <summary>
        /// The Discriminator value names this subtype; changing it breaks stored rows.
        /// </summary>
        public const string Discriminator = "INTERVAL";

        #region Properties

        /// <summary>
        /// Intervale between each execution
        /// </summary>
        public virtual int Interval { get; set; }

        /// <summary>
        /// Unit du temps de l'intervalle
        /// </summary>
        public virtual TimeUnit IntervalUnit { get; set; }
        #endregion
    }
}
