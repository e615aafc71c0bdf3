namespace Miletia.Manager.Queue
{
    /// <summary>
    /// Etat de la mise à jour de l'agent
    /// </summary>
    public enum AgentUpdateCategory
    {
        /// <summary>
        /// Mise à jour effectuée et installée sans erreur
        /// </summary>
        UpToDate = 1,

        /// <summary>
        /// Mise à jour non installée
        /// </summary>
        NotUpToDate = 2,

        /// <summary>
        /// Echec pour la mise à jour de l'agent
        /// </summary>
        UpdateFailed = 3,

        /// <summary>
        /// Non installé ou inconnu
        /// </summary>
        NotInstalled = 4,

        // Names of the web manager's agent update actions (Miletia.Web.Manager): a failed update, an update not
        // installed yet, an agent up to date.
        Failed = UpdateFailed,
        InProgress = NotUpToDate,
        Ready = UpToDate
    }
}
