/*
 * A light agent record for identifying a device. It holds its Guid, manual group, machine name, IP
 * address, agent version, licence kind, enrolment state, removed flag and OS family, on top of
 * Entity.
 */
using System;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
    public class AgentIdentifierLightPoco : Entity
    {
        public virtual Guid Identifier { get; set; }
        public virtual GroupManual Group { get; set; }
        public virtual string MachineName { get; set; }
        public virtual string IpAddress { get; set; }
        public virtual string DeviceAgentVersion { get; set; }
        public virtual LicenseType Licence { get; set; }
        public virtual EnrollementState EnrollementState { get; set; }
        public virtual bool Removed { get; set; }
        public virtual OSFamily OSFamily { get; set; }
    }
}
