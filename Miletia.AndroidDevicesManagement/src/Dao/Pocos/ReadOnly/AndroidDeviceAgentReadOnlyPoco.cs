/*
 * Defines a read-only link between an enrolled-agent view and an Android device. Equality compares
 * the Ids of both sides, so different instances loaded for the same agent and device are equal. A
 * link with a missing side equals only itself.
 */
using System;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config.ReadOnly;

namespace Miletia.AndroidDevicesManagement.Dao.Pocos.ReadOnly
{
    public class AndroidDeviceAgentReadOnlyPoco : Entity, IEquatable<AndroidDeviceAgentReadOnlyPoco>
    {
        #region Public properties

        public virtual AgentEnrolledViewPoco Agent { get; set; }

        public virtual AndroidDevicePoco AndroidDevice { get; set; }

        #endregion

        #region Public methods

        public override bool Equals(Object obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Only an object of exactly this type can be equal.
            if (obj.GetType() != typeof(AndroidDeviceAgentReadOnlyPoco))
                return false;

            return Equals((AndroidDeviceAgentReadOnlyPoco) obj);
        }

        public virtual bool Equals(AndroidDeviceAgentReadOnlyPoco other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // If either side is missing on either object, the objects are unequal. The earlier
            // reference check already covers an object compared with itself.
            if (other.Agent == null || other.AndroidDevice == null)
                return false;

            if (Agent == null || AndroidDevice == null)
                return false;

            // The Ids are compared through object.Equals, which boxes them and compares by value.
            return
                Equals(other.Agent.Id, Agent.Id) &&
                Equals(other.AndroidDevice.Id, AndroidDevice.Id);
        }

        public override Int32 GetHashCode()
        {
            unchecked
            {
                // The agent hash times 397, XOR the device hash, with null treated as 0. unchecked
                // lets the product wrap.
                return ((Agent != null ? Agent.GetHashCode() : 0) * 397) ^
                       (AndroidDevice != null ? AndroidDevice.GetHashCode() : 0);
            }
        }

        #endregion
    }
}
