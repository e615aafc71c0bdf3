/*
 * Stores an Android device: the shared GapiEntity fields plus its enterprise and policy,
 * management type and enrollment date. It also keeps flags for reboot, relinquish-ownership and
 * lost-mode availability, lost-mode state and policy compliance, and the full Device object.
 */
using System;
using Miletia.AndroidDevicesManagement.gapi.models.devices;

namespace Miletia.AndroidDevicesManagement.Dao.Pocos
{
    [System.Serializable]
    public class AndroidDevicePoco : GapiEntity
    {
        public virtual AndroidEnterprisePoco AndroidEnterprise { get; set; }

        public virtual AndroidPolicyPoco AndroidPolicy { get; set; }

        public virtual AndroidManagementType AndroidManagementType { get; set; }

        public virtual DateTime EnrollmentDate { get; set; }

        public virtual bool RebootAvailable { get; set; }

        public virtual bool RelinquishOwnershipAvailable { get; set; }

        public virtual bool LostModeAvailable { get; set; }

        public virtual bool LostModeEnabled { get; set; }

        public virtual bool PolicyCompliant { get; set; }

        /// <summary>
        /// The mapping stores this object as JSON and requires it to be non-null.
        /// </summary>
        public virtual Device RawDevice { get; set; }
    }
}
