namespace Miletia.Dao.Repository.Tasks
{
    using System;

    using Miletia.Manager.Common.Domain.Scheduling.ReadOnly;
    using Miletia.Manager.Common.Domain.Tasks;

    /// <summary>
    /// Row listing a scheduled job on the management screen, with its dates, publication and
    /// per-device progress counts.
    /// </summary>
    public class TaskViewModel
    {
        #region Public Properties
        /// <summary>
        /// Identifiant de la tâche
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Nom de la tâche, il est parametrisé sans accent
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// La tâche nécessite l'accusé de réception par les postes clients
        /// </summary>
        public bool Acknowledgement { get; set; }

        /// <summary>
        /// Date de fin de tâche de l'ordonnancement
        /// </summary>
        public DateTime DateEnd { get; set; }

        /// <summary>
        /// Date de lancement de la tâche de l'ordonnancement
        /// </summary>
        public DateTime DateScheduled { get; set; }

        /// <summary>
        /// Date à laquelle la tâche est arreté à l'avance
        /// </summary>
        public DateTime DateStop { get; set; }

        /// <summary>
        /// Permet de masquer la tâche sur l'interface de gestion
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// Permet de connaitre le nombre de poste sur lequels l'ordre est lancé
        /// </summary>
        public int DevicesCount { get; set; }

        /// <summary>
        /// Permet de connaitre le résultat global de la tâche (si la tâche est en erreur)
        /// </summary>
        public TaskPoco.TaskResponseState State { get; set; }

        /// <summary>
        /// Nom de la tâche, il est parametrisé avec accent
        /// </summary>
        public string LocalizedName { get; set; }

        /// <summary>
        /// L'identifiant de la publication
        /// </summary>
        public Guid? ScheduledConfigurationIdentifier { get; set; }

        /// <summary>
        /// Le type de la publication
        /// </summary>
        public ScheduleType ScheduledConfigurationType { get; set; }

        /// <summary>
        /// Le nombre de poste en attente
        /// </summary>
        public int DevicesWaiting { get; set; }

        /// <summary>
        /// Le nombre de poste en cours
        /// </summary>
        public int DevicesRunning { get; set; }

        /// <summary>
        /// Le nombre de poste terminés
        /// </summary>
        public int DevicesEnded { get; set; }

        /// <summary>
        /// Le nombre de poste en erreur
        /// </summary>
        public int DevicesError { get; set; }

        #endregion
    }
}
