/*
 * Stores an Android enterprise with its project id, Guid identifier, display name, Pub/Sub topic,
 * group, enabled flag, origin, status, type and unenrollment message. It also holds its policies,
 * enrollment tokens and devices as lists.
 */
using System;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.AndroidDevicesManagement.Dao.Pocos
{
    [System.Serializable]
    public class AndroidEnterprisePoco : GapiEntity
    {
        public virtual string ProjectId { get; set; }

        public virtual Guid Identifier { get; set; }

        public virtual string DisplayName { get; set; }

        public virtual string PubSubTopic { get; set; }

        public virtual GroupManual Group { get; set; }

        public virtual bool Enabled { get; set; }

        public virtual EnterpriseOrigin Origin { get; set; }

        public virtual EnterpriseStatus Status { get; set; }

        public virtual string UnenrollmentMessage { get; set; }

        public virtual IList<AndroidPolicyPoco> Policies { get; set; }

        public virtual IList<AndroidEnrollmentTokenPoco> EnrollmentTokens { get; set; }

        public virtual IList<AndroidDevicePoco> Devices { get; set; }

        public virtual EnterpriseType Type { get; set; }

        /// <summary>
        /// The default policy name is derived from Name: a Name of X gives X/policies/default.
        /// AndroidPolicyPoco.IsDefaultPolicy compares its own Name against this value.
        /// </summary>
        public virtual string DefaultPolicyName => Name + "/policies/default";
    }
}
