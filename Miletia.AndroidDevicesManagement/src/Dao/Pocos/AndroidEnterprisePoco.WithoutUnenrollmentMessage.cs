using System;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.AndroidDevicesManagement.Dao.Pocos
{
    /// <summary>
    /// Members are virtual so NHibernate can build lazy proxies. Id stays null until the first
    /// save. Policies, EnrollmentTokens, Devices and Group are lazy-loaded, so reading them after
    /// the session closes throws. These collections are inverse: adding a child here without
    /// setting its enterprise reference saves no link. Deleting the enterprise deletes all three
    /// child collections. Enabled must be set before saving because its column rejects null. Name
    /// and Identifier must be unique.
    /// </summary>
    public class AndroidEnterprisePoco
    {
        /// <summary>
        /// Enterprise unique identifier.
        /// </summary>
        public virtual long? Id { get; set; }

        /// <summary>
        /// Google class project Id.
        /// </summary>
        public virtual string ProjectId { get; set; }
        
        /// <summary>
        /// Enterprise name.
        /// </summary>
        public virtual string Name { get; set; }

        /// <summary>
        /// Enterprise unique identifier.
        /// </summary>
        public virtual Guid? Identifier { get; set; }

        /// <summary>
        /// Date when the enterprise item was created.
        /// </summary>
        public virtual DateTime? CreationDate { get; set; }

        /// <summary>
        /// Date when the enterprise item was last updated.
        /// </summary>
        public virtual DateTime? LastUpdateDate { get; set; }

        /// <summary>
        /// Enterprise display name.
        /// </summary>
        public virtual string DisplayName { get; set; }

        /// <summary>
        /// Enterprise description.
        /// </summary>
        public virtual string Description { get; set; }

        /// <summary>
        /// The topic to which Android Management publishes all notifications.
        /// </summary>
        public virtual string PubSubTopic { get; set; }

        /// <summary>
        /// Enterprise enabled or not, this is set by the user. 
        /// User can disable a enterprise which was created locally, and import it later.
        /// </summary>
        public virtual bool? Enabled { get; set; }

        /// <summary>
        /// How the enterprise was created (local or imported).
        /// </summary>
        public virtual EnterpriseOrigin Origin { get; set; }
        
        /// <summary>
        /// Enterprise status. When the enterprise was created locally,
        /// some data are waiting from server, like policies and enrollment tokens.
        /// Another example is when the enterprise is local and it was not yet registered.
        /// </summary>
        public virtual EnterpriseStatus Status { get; set; }
        
        /// <summary>
        /// Enterprise type (domain or google account).
        /// </summary>
        public virtual EnterpriseType Type { get; set; }
        
        #region References

        /// <summary>
        /// Enterprise group reference.
        /// </summary>
        public virtual GroupManual Group { get; set; }

        /// <summary>
        /// List of policies related with the enterprise.
        /// </summary>
        public virtual IEnumerable<AndroidPolicyPoco> Policies { get; set; }

        /// <summary>
        /// List of enrollment tokens related with the enterprise.
        /// </summary>
        public virtual IEnumerable<AndroidEnrollmentTokenPoco> EnrollmentTokens { get; set; }

        /// <summary>
        /// List of devices reference by the enterprise.
        /// </summary>
        public virtual IEnumerable<AndroidDevicePoco> Devices { get; set; }

        #endregion
    }
}
