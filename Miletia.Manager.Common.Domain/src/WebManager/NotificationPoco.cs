using System;
using System.Runtime.Serialization;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Update;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.Common.Domain.WebManager
{
    /// <summary>
    /// Représentation de la notification
    /// </summary>
    [DataContract(Name = "notification")]
    public class NotificationPoco : Entity, IUpdatedPoco
    {
        #region members

        /// <summary>
        /// Type de la notification
        /// </summary>
        public virtual TriggerType Type { get; set; }

        /// <summary>
        /// L'id de la policy à l'origine de la notification
        /// </summary>
        public virtual int RecipeId { get; set; }

        /// <summary>
        /// Masque la notification
        /// </summary>
        public virtual bool Hidden { get; set; }

        /// <summary>
        /// Date de création
        /// </summary>
        public virtual DateTime CreationDate { get; set; }

        /// <summary>
        /// Type de la cible
        /// </summary>
        public virtual TargetType TargetType { get; set; }

        /// <summary>
        /// Id de la cible
        /// </summary>
        public virtual int TargetId { get; set; }

        /// <summary>
        /// Id du groupe de l'objet
        /// Inutilisé par la notification. Utilisé par la DataGrid de la WebUI.
        /// </summary>
        public virtual int TargetGroup { get; set; }

        /// <summary>
        /// Type de la propriété à l'origine de la notification
        /// </summary>
        public virtual PublisherType PublisherType { get; set; }

        /// <summary>
        /// L'id de la propiété à l'origine de la notification
        /// </summary>
        public virtual int PublisherId { get; set; }

        #endregion
    }

    /// <summary>
    /// Plain tally of notifications per publisher; Count is a long, so large totals do not overflow
    /// an int.
    /// </summary>
    public class NotificationsPublisherDetails
    {
        public Tasks.PublisherType Type { get; set; }
        public int Id { get; set; }
        public long Count { get; set; }
    }
}
