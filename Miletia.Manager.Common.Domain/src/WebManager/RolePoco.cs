using System.Collections.Generic;
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.WebManager
{
    /// <summary>
    /// Classe de récupération des rôles de l'application
    /// </summary>
    [DataContract(Name = "role")]
    public class RolePoco : Entity
    {
        #region members
        /// <summary>
        /// Nom du rôle
        /// </summary>
        public virtual string Name { get; set; }

        /// <summary>
        /// Type du rôle
        /// </summary>
        public virtual RoleType RoleEnum { get; set; }

        /// <summary>
        /// Ensemble des profils associés au rôle
        /// </summary>
        public virtual IList<UserProfilePoco> Profiles { get; set; }

        /// <summary>
        /// Ensemble des utilisateurs associés au profil
        /// </summary>
        public virtual IList<UserPoco> Users { get; set; }

        #endregion
    }
}
