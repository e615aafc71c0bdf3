using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.Common.Mqtt.PatchManagement
{
    /// <summary>
    /// Serialized by name, so renaming a member changes the wire value.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SearchStatus
    {
        Idle,
        RetrievingHistory,
        ProcessingHistory,
        SearchingWindowsUpdates,
        ProcessingWindowsUpdates,

        // Names the agent publishes for the statuses above; same values.
        Off = Idle,
        ListingUpdateHistory = RetrievingHistory,
        ListingUpdateHistoryFinished = ProcessingHistory,
        ListingUpdates = SearchingWindowsUpdates,
        ListingUpdatesFinished = ProcessingWindowsUpdates,

        /// <summary>
        /// The agent is offline, so its search status is not known.
        /// </summary>
        Unknown
    }

    /// <summary>
    /// MQTT topics for patch management; the full topics begin with a slash.
    /// </summary>
    public static class Topics
    {
        /// <summary>
        /// Base topic for all other topics
        /// </summary>
        public const string PATCH_MANAGEMENT_BASE = "patch-management";

        /// <summary>
        /// Whenever this device has changed its search status on the patch management server.
        /// </summary>
        public const string SEARCH_STATUS = "/patch-management/searchStatus";

        /// <summary>
        /// Whenever this device has changed its update (staged download) status.
        /// </summary>
        public const string UPDATE_STATUS = "/patch-management/updateStatus";

        /// <summary>
        /// Whenever this device has declared to be "taking scheduled updates"
        /// </summary>
        public const string UPDATE_TAKEN = "/patch-management/updateTaken";

        /// <summary>
        /// Whenever this device received a windows update that requires a reboot.
        /// </summary>
        public const string REBOOT_REQUIRED = "/patch-management/rebootRequired";

        /// <summary>
        /// Topic related to [action] - Checks updates asynchronously using windows update.
        /// </summary>
        public const string ACTION_CHECK_UPDATES = "/patch-management/action/checkUpdates";

        /// <summary>
        /// Topic related to [action] - Installs en specific update on windows update.
        /// </summary>
        public const string ACTION_INSTALL_UPDATE = "/patch-management/action/installUpdate";


    }
}
