namespace Miletia.Common.Notification
{
    /// <summary>
    /// Helper constantes - Helper for easy siplay
    /// </summary>
    public static class NotificationHelper
    {
        /// <summary>
        /// Is it cross remoting function gestion
        /// </summary>
        public static bool CROSS_REMOTING = false;
        /// <summary>
        /// Defines the name of the notification channel
        /// </summary>
        public const string CHANNEL = @"Miletia.Notification";
        /// <summary>
        /// Defines the remote object exposed, uniquely identified by its namespace-qualified object URI
        /// </summary>
        public const string OBJECT_URI = @"Notifier";
        /// <summary>
        /// Defines the inter-process communication path for named pipe
        /// </summary>
        public const string IPC_PATH = "ipc://" + CHANNEL + "/" + OBJECT_URI;


        /// <summary>
        /// Defines the name of the observer channel
        /// </summary>
        public const string CHANNEL_OBSERVER = @"Miletia.Observer";
        /// <summary>
        /// Defines the remote object exposed, uniquely identified by its namespace-qualified object URI
        /// </summary>
        public const string OBSERVER_URI = @"Observer";
        /// <summary>
        /// Defines the inter-process communication path for named pipe
        /// </summary>
        public const string IPC_PATH_OBSERVER = "ipc://" + CHANNEL_OBSERVER + "/" + OBSERVER_URI;
    }
}
