/*
 * Defines an entity linking one Android device to one agent, persisted with a composite key made
 * of the two references. Because there is no single id, equality and the hash code are defined by
 * that pair. NHibernate uses them to tell rows apart in a session.
 */
using System;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.AndroidDevicesManagement.Dao.Pocos
{
    [System.Serializable]
    public class AndroidDeviceAgentPoco : Entity
    {
        #region Constructors

        /// <summary>
        /// NHibernate uses the protected parameterless constructor to materialize rows, while code
        /// creates links through the two-argument constructor.
        /// </summary>
        protected AndroidDeviceAgentPoco()
        {
        }

        public AndroidDeviceAgentPoco(AndroidDevicePoco androidDevicePoco, AgentPoco agentPoco) : this()
        {
            AndroidDevice = androidDevicePoco;
            Agent = agentPoco;
        }

        #endregion

        #region Public proeprties

        public virtual AndroidDevicePoco AndroidDevice { get; set; }

        public virtual AgentPoco Agent { get; set; }

        #endregion

        #region Public methods

        public virtual bool Equals(AndroidDeviceAgentPoco other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            // This delegates to the referenced entities' own Equals, so two links match when both
            // the device and the agent are equal by those rules.
            return
                Equals(AndroidDevice, other.AndroidDevice) &&
                Equals(Agent, other.Agent);
        }

        public override bool Equals(Object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Both objects must have the same runtime type before the pair is compared.
            if (obj.GetType() != GetType())
                return false;
            return Equals((AndroidDeviceAgentPoco) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The device hash is multiplied by 397 before the XOR so swapped pairs rarely
                // collide, and unchecked lets the product wrap instead of throwing. For example,
                // device hash 1 and agent hash 2 give 397 ^ 2 = 399, while the swap gives 794 ^ 1
                // = 795.
                return (AndroidDevice != null ? AndroidDevice.GetHashCode() : 0) * 397 ^
                       (Agent != null ? Agent.GetHashCode() : 0);
            }
        }

        #endregion
    }
}
