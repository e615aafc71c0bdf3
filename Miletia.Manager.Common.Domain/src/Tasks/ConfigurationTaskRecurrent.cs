/*
 * Holds a recurring task's settings: repeat unit and count, expiration unit and count, start and
 * stop dates, Disabled and Active flags, and links to the previous and next TaskRecurrentPoco.
 */
using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Tasks
{
    [Serializable]
    public class ConfigurationTaskRecurrent : Entity
    {
        public virtual bool Disabled { get; set; }
        public virtual bool Active { get; set; }
        public virtual TaskRecurrentPoco PreviousTask { get; set; }
        public virtual TaskRecurrentPoco NextTask { get; set; }
        public virtual DateTime DateStart { get; set; }
        public virtual DateTime DateStop { get; set; }
        public virtual RecurrentUnit ExpirationUnit { get; set; }
        public virtual int ExpirationValueUnit { get; set; }
        public virtual RecurrentUnit Unit { get; set; }
        public virtual int ValueUnit { get; set; }
    }
}
