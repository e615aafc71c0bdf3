/*
 * A named user profile holding a list of roles; the constructor starts Roles as an empty list, so
 * a new profile never has it null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Miletia.Common.Roles;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.WebManager
{
    [DataContract(Name = "profile"), Serializable]
    public class UserProfilePoco : Entity
    {
        #region Members
        public virtual IList<RolePoco> Roles { get; set; }

        public virtual string Name { get; set; }
        #endregion

        #region Constructor
        public UserProfilePoco()
        {
            Roles = new List<RolePoco>(0);
        }
        #endregion
    }
}
