/*
 * Stores a computer's manufacturer, model and operating system as an entity, converts them to and
 * from the Computer model, and merges updates.
 */
using System;
using Miletia.Common.Agent;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Identity
{
    public class ComputerIdentityPoco : Entity
    {
        public virtual string Manufacturer { get; set; }

        public virtual string Model { get; set; }

        public virtual string OperatingSystem { get; set; }

        public ComputerIdentityPoco()
        {
            Manufacturer    = null;
            Model           = null;
            OperatingSystem = null;
        }

        /// <summary>
        /// Expects a non-null computer; its three strings are copied as they are.
        /// </summary>
        public ComputerIdentityPoco(Computer computer)
        {
            Manufacturer    = computer.Manufacturer;
            Model           = computer.Model;
            OperatingSystem = computer.OperatingSystem;
        }

        public virtual Computer ExtractComputer()
        {
            return new Computer
            {
                Manufacturer    = Manufacturer,
                Model           = Model,
                OperatingSystem = OperatingSystem
            };
        }

        /// <summary>
        /// Expects a non-null computer. Unlike AgentIdentityPoco.UpdateWith, null incoming values
        /// are copied too, so a null Model clears the stored one. Returns true if any of the three
        /// fields differed under ordinal string comparison.
        /// </summary>
        public virtual bool UpdateWith(Computer computer)
        {
            var isChange = false;

            if (Manufacturer != computer.Manufacturer)
            {
                Manufacturer = computer.Manufacturer;
                isChange     = true;
            }

            if (Model != computer.Model)
            {
                Model    = computer.Model;
                isChange = true;
            }

            if (OperatingSystem != computer.OperatingSystem)
            {
                OperatingSystem = computer.OperatingSystem;
                isChange        = true;
            }

            return isChange;
        }
    }
}
