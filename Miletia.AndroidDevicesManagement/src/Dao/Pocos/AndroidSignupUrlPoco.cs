/*
 * Stores a signup URL created for an enterprise, keyed for lookup by EnterpriseIdentifier, with
 * its name and creation date.
 */
using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.AndroidDevicesManagement.Dao.Pocos
{
    [System.Serializable]
    public class AndroidSignupUrlPoco : Entity
    {
        public virtual Guid EnterpriseIdentifier { get; set; }

        public virtual DateTime CreationDate { get; set; }

        public virtual string Name { get; set; }

        public virtual Uri RegistrationUrl { get; set; }
    }
}
