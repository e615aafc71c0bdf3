namespace Miletia.Common.Notification
{
    /// <summary>
    /// Channel names and IPC paths of the remoting between the agent and the notification tray.
    /// </summary>
    public static class NotificationHelper
    {
        /// <summary>
        /// When true, each tray serves its own observer channel and subscribes by its GUID, which the
        /// agent connects to; when false, a tray subscribes with its observer object directly.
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
