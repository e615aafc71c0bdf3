using System;
using System.Runtime.Serialization;
using Miletia.Common.Roles;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Common.Enum;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Manager.Common.Domain.WebManager
{
    /// <summary>
    /// Per-agent download tracking record, keyed by AgentId and TaskId.
    /// </summary>
    [DataContract(Name = "autoDownload", Namespace = "domain.manager.miletia")]
    // ReSharper disable once IdentifierTypo
    [PreferenceAuthorizationTarget(Authorization.ReadWrite)]
    public class AutoDownloadPoco : Entity
    {
        /// <summary>
        /// L'identifiant de l'agent propriétaire de cet objet
        /// </summary>
        public virtual int AgentId { get; set; }

        /// <summary>
        /// L'identifiant de la tâche proposée au téléchargement.
        /// </summary>
        public virtual int TaskId { get; set; }


        /// <summary>
        /// L'identifiant arbitraire de l'agent propriétaire de cet objet
        /// </summary>
        public virtual Guid AgentIdentifier { get; set; }
        /// <summary>
        /// L'adresse IP de l'agent
        /// </summary>
        public virtual string IpAddress { get; set; }

        /// <summary>
        /// L'hostname du device
        /// </summary>
        public virtual string Hostname { get; set; }

        /// <summary>
        /// Le nombre de tentatives de téléchargement de manifestes par l'agent
        /// </summary>
        public virtual int GetTaskQueueCounter { get; set; }

        /// <summary>
        /// Le nombre de download déjà effectué par l'agent
        /// </summary>
        public virtual int DownloadCounter { get; set; }

        /// <summary>
        /// La date de création de l'objet
        /// </summary>
        public virtual DateTime CreationDate { get; set; }
    }
}
