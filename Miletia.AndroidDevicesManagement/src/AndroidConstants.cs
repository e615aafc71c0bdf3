namespace Miletia.AndroidDevicesManagement
{
    /// <summary>
    /// The base URLs have no trailing slash, so resource paths appended to them must start with
    /// "/".
    /// </summary>
    public static class AndroidConstants
    {
        /// <summary>
        /// Android engine name used in the Logs table.
        /// </summary>
        public const string ANDROID_ENGINE_NAME = "Android Engine";

        /// <summary>
        /// Android logger name used in the Logs table.
        /// </summary>
        public const string ANDROID_LOGGER_NAME = "Android";

        /// <summary>
        /// Android management API base url.
        /// </summary>
        public const string ANDROID_MANAGEMENT_API_BASE_URL = "https://androidmanagement.googleapis.com/v1";

        /// <summary>
        /// PubSub API base url.
        /// </summary>
        public const string PUB_SUB_API_BASE_URL = "https://pubsub.googleapis.com/v1";

        /// <summary>
        /// Base urls the connectors call: appSettings "Android.ManagementApiBaseUrl" and
        /// "Android.PubSubApiBaseUrl" replace the constants above when set.
        /// </summary>
        internal static string ManagementApiBaseUrl => System.Configuration.ConfigurationManager.AppSettings["Android.ManagementApiBaseUrl"] ?? ANDROID_MANAGEMENT_API_BASE_URL;

        internal static string PubSubApiBaseUrl => System.Configuration.ConfigurationManager.AppSettings["Android.PubSubApiBaseUrl"] ?? PUB_SUB_API_BASE_URL;

        /// <summary>
        /// Android enabled feature key.
        /// </summary>
        public const string DBCONFIG_ENABLED_FEATURE = "Android.IsEnabled";

        /// <summary>
        /// Clean PubSub notifications queue on system startup.
        /// </summary>
        public const string DBCONFIG_CLEAN_NOTIFICATION_QUEUE_ON_START = "Android.CleanNotificationQueueOnStart";

        internal const string GOOGLE_OAUTH_KEY_FILE = "googleapis-oauth.json";
        /// <summary>
        /// Each API call needs a credential issued with the matching scope. Without it the service
        /// refuses the request.
        /// </summary>
        internal const string ANDROID_MANAGEMENT_SCOPE = "https://www.googleapis.com/auth/androidmanagement";
        internal const string PUB_SUB_SCOPE = "https://www.googleapis.com/auth/pubsub";

        /// <summary>
        /// These paths start with "/" and are relative to the site's own base address.
        /// </summary>
        internal const string SIGNUP_URL_CALLBACK_PATH = "/AndroidDevicesManagement/RegistrationCallback";
        internal const string PUSH_URL_PATH = "/AndroidDevicesManagement/PushNotification";

        internal const string ANDROID_MANAGEMENT_SERVICE_NAME = "Android Management";
        /// <summary>
        /// Queue name used for dequeuing Android notifications.
        /// </summary>
        internal const string ANDROID_NOTIFICATION_QUEUE = "Android_Notification_Dequeue";
    }
}
