using Miletia.Common.Manager.CustomTaskEngine;

namespace Miletia.Manager.Queue
{
    /// <summary>
    /// paramètrage du moteur de téléchargement VNC
    /// </summary>
    public class VncDownloaderEngineSettings : ICustomTaskEngineSettings
    {
        /// <summary>
        /// La capacité max de la queue
        /// </summary>
        public int QueueSize => 10;

        /// <summary>
        /// Nombre d'agents traités par cycle
        /// </summary>
        public int MqttLoad => 5;

        /// <summary>
        /// Durée en seconde du cycle de nettoyage de la queue
        /// </summary>
        public int CleanQueueTiming => 15;

        /// <summary>
        /// Durée de vie en minute d'un élément de la queue
        /// </summary>
        public int QueueItemValidityTime => 45;

        /// <summary>
        /// Nombre d'essai d'installation max pour un élément de la queue
        /// </summary>
        public int TryInstallMax => 5;
    }
}
