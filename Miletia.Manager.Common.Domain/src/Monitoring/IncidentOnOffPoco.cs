using System;
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Common.Roles;

namespace Miletia.Manager.Common.Domain.Monitoring
{
    /// <summary>
    /// An online or offline incident linked to its rule and agent.
    /// </summary>
    [DataContract(Name = "incidentOnOff", Namespace = "domain.monitoring.manager.miletia"), KnownType(typeof(OnlineOfflineRulePoco))]
    [Serializable]
    public class IncidentOnOffPoco : Entity
    {

        #region Properties

        /// <summary>
        /// <para>Status IncidentOnOff</para>
        /// <para>OPENED : l'incident est ouvert</para>
        /// <para>CLOSED : l'incident est fermé</para>
        /// <para>REMOVED : l'owner de l'incident a été supprimé</para>
        /// <para>ERROR : erreur générale</para>        
        /// </summary>
        public virtual IncidentOnOffStatus Status { get; set; }

        /// <summary>
        /// Broker datetine start
        /// </summary>
        public virtual DateTime StartDate { get; set; }

        /// <summary>
        /// Broker datetine end
        /// </summary>
        public virtual DateTime EndDate { get; set; }

        /// <summary>
        /// Device datetine start
        /// </summary>
        public virtual DateTime StartDateOnDevice { get; set; }

        /// <summary>
        /// Device datetine end
        /// </summary>
        public virtual DateTime EndDateOnDevice { get; set; }

        /// <summary>
        /// OnOffRule owner
        /// </summary>
        public virtual OnlineOfflineRulePoco OnOffRule { get; set; }

        /// <summary>
        /// Agent
        /// </summary>
        public virtual AgentPoco Agent { get; set; }

        #endregion

        #region Properties read-only

        /// <summary>
        /// La raison de l'ouverture de l'incident.
        /// </summary>
        public virtual OnOffIncidentReason OpeningReason { get; set; }

        /// <summary>
        /// La raison de la fermeture de l'incident.
        /// </summary>
        public virtual OnOffIncidentReason ClosingReason { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// All fields keep their defaults until mapped.
        /// </summary>
        public IncidentOnOffPoco()
        {
        }

        #endregion
    }
}
