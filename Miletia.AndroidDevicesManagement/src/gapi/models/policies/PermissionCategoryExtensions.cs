/*
 * Maps Android permission names to a PermissionCategory through a single extension method, so a
 * caller can write permission.GetCategory() on any string. The lookup is one switch over exact
 * string literals, grouped by fall-through into category blocks. Every listed name lands in
 * exactly one block, because C# rejects a duplicate case label at compile time. Any string that is
 * not listed, including null, is logged at debug level and reported as PermissionCategory.Others,
 * so the switch itself never throws. No state is kept between calls, and calls may be made in any
 * order.
 */
namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Extension methods must sit in a non-generic static class, which is why this holder is
    /// static. Callers need this namespace in scope for GetCategory to appear on strings.
    /// </summary>
    public static class PermissionCategoryExtensions
    {
        /// <summary>
        /// Returns the corresponding <see cref="PermissionCategory"/> for the given permission.
        /// </summary>
        /// <param name="permission">The permission</param>
        /// <returns> the corresponding <see cref="PermissionCategory"/></returns>
        public static PermissionCategory GetCategory(this string permission)
        {
            // A C# switch on a string compares by ordinal, case-sensitive equality, so the whole
            // name must match a label exactly: there is no trimming, no prefix or substring
            // matching and no case folding. For example, "android.permission.CAMERA" returns
            // Camera, while "android.permission.camera" or the same name with a leading space
            // falls through to default and becomes Others. Null matches no label and also reaches
            // default.
            switch (permission)
            {
                // Labels stacked with no statements between them fall through to the shared return
                // below them, so each run of consecutive labels forms one category. To add a
                // permission, insert its exact string into the block of the wanted category.
                // Putting a string that already appears in another block is a compile error, which
                // keeps each name tied to a single category.
                case "android.permission.ACCOUNT_MANAGER":
                case "android.permission.MANAGE_ACCOUNTS":
                case "android.permission.USE_CREDENTIALS":
                case "android.permission.AUTHENTICATE_ACCOUNTS":
                case "android.permission.GET_ACCOUNTS":
                case "android.permission.READ_PROFILE":
                case "android.permission.WRITE_PROFILE":
                    return PermissionCategory.Accounts;
                // The block a name sits in decides its category, not any word in the name.
                // CHANGE_WIFI_MULTICAST_STATE returns AffectsBattery here, whereas
                // CHANGE_WIFI_STATE, found further down, returns Network.
                case "android.permission.CHANGE_WIFI_MULTICAST_STATE":
                case "android.permission.FLASHLIGHT":
                case "android.permission.TRANSMIT_IR":
                case "android.permission.VIBRATE":
                case "android.permission.WAKE_LOCK":
                    return PermissionCategory.AffectsBattery;
                // RECEIVE_BOOT_COMPLETED is listed in this block, so it returns AppInfo rather
                // than a system or power category.
                case "android.permission.REMOVE_TASKS":
                case "android.permission.REORDER_TASKS":
                case "android.permission.GET_TASKS":
                case "android.permission.KILL_BACKGROUND_PROCESSES":
                case "android.permission.MANAGE_ACTIVITY_STACKS":
                case "android.permission.RECEIVE_BOOT_COMPLETED":
                case "android.permission.PERSISTENT_ACTIVITY":
                case "android.permission.REAL_GET_TASKS":
                case "android.permission.RESTART_PACKAGES":
                    return PermissionCategory.AppInfo;
                case "android.permission.MODIFY_AUDIO_SETTINGS":
                    return PermissionCategory.AudioSettings;
                // Only these four names return BluetoothNetwork.
                // "android.permission.BLUETOOTH_STACK" returns SystemTools,
                // "android.permission.RECEIVE_BLUETOOTH_MAP" returns Messages and
                // ACCESS_BLUETOOTH_SHARE returns Others, because each lookup uses the full string
                // and not the word BLUETOOTH inside it.
                case "android.permission.BLUETOOTH_ADMIN":
                case "android.permission.BLUETOOTH_MAP":
                case "android.permission.BLUETOOTH":
                case "android.permission.BLUETOOTH_PRIVILEGED":
                    return PermissionCategory.BluetoothNetwork;
                // Labels are not limited to the android.permission prefix. Names under other
                // prefixes, such as com.android.browser.permission, must be passed with that exact
                // prefix to match.
                case "com.android.browser.permission.READ_HISTORY_BOOKMARKS":
                case "com.android.browser.permission.WRITE_HISTORY_BOOKMARKS":
                    return PermissionCategory.Bookmarks;
                case "android.permission.READ_CALENDAR":
                case "android.permission.WRITE_CALENDAR":
                    return PermissionCategory.Calendar;
                // CAMERA_DISABLE_TRANSMIT_LED also returns Camera, whereas capture names such as
                // CAPTURE_VIDEO_OUTPUT are in the Others block.
                case "android.permission.CAMERA_DISABLE_TRANSMIT_LED":
                case "android.permission.CAMERA":
                    return PermissionCategory.Camera;
                case "android.permission.READ_CONTACTS":
                case "android.permission.WRITE_CONTACTS":
                    return PermissionCategory.Contacts;
                // ACCESS_ALL_EXTERNAL_STORAGE returns DevelopmentTools from this block, while
                // READ_EXTERNAL_STORAGE and WRITE_EXTERNAL_STORAGE return Storage further down.
                case "android.permission.WRITE_SECURE_SETTINGS":
                case "android.permission.SET_DEBUG_APP":
                case "android.permission.ACCESS_ALL_EXTERNAL_STORAGE":
                case "android.permission.SIGNAL_PERSISTENT_PROCESSES":
                case "android.permission.READ_LOGS":
                case "android.permission.CHANGE_CONFIGURATION":
                case "android.permission.DUMP":
                case "android.permission.SET_ALWAYS_FINISH":
                case "android.permission.SET_PROCESS_LIMIT":
                    return PermissionCategory.DevelopmentTools;
                case "com.android.alarm.permission.SET_ALARM":
                    return PermissionCategory.DeviceAlarms;
                case "android.permission.SYSTEM_ALERT_WINDOW":
                    return PermissionCategory.Display;
                case "android.permission.HARDWARE_TEST":
                case "android.permission.ACCESS_MTP":
                case "android.permission.MANAGE_USB":
                    return PermissionCategory.HardwareControls;
                // ACCESS_MOCK_LOCATION and ACCESS_LOCATION_EXTRA_COMMANDS are not in this block
                // and return SystemTools. CONTROL_LOCATION_UPDATES and INSTALL_LOCATION_PROVIDER
                // return Others.
                case "android.permission.ACCESS_COARSE_LOCATION":
                case "android.permission.ACCESS_FINE_LOCATION":
                case "android.permission.LOCATION_HARDWARE":
                    return PermissionCategory.Location;
                // Message-related names from several prefixes share this block. So
                // "com.android.email.permission.READ_ATTACHMENT" returns Messages, even though
                // "com.android.email.permission.ACCESS_PROVIDER" returns Others.
                case "android.permission.RECEIVE_BLUETOOTH_MAP":
                case "android.permission.BROADCAST_SMS":
                case "android.permission.RECEIVE_EMERGENCY_BROADCAST":
                case "android.permission.RECEIVE_MMS":
                case "android.permission.RECEIVE_SMS":
                case "android.permission.WRITE_SMS":
                case "com.android.email.permission.READ_ATTACHMENT":
                case "android.permission.RECEIVE_WAP_PUSH":
                case "android.permission.READ_CELL_BROADCASTS":
                case "android.permission.BROADCAST_WAP_PUSH":
                case "android.permission.READ_SMS":
                case "android.permission.SEND_SMS":
                case "android.permission.SEND_RESPOND_VIA_MESSAGE":
                    return PermissionCategory.Messages;
                case "android.permission.RECORD_AUDIO":
                    return PermissionCategory.Microphone;
                // INTERNET and NFC both return Network. NFC_HANDOVER_STATUS and BIND_NFC_SERVICE
                // are separate labels in the Others block, since each name is matched whole.
                case "android.permission.CONNECTIVITY_INTERNAL":
                case "android.permission.LOOP_RADIO":
                case "android.permission.SCORE_NETWORKS":
                case "android.permission.ACCESS_NETWORK_STATE":
                case "android.permission.CHANGE_NETWORK_STATE":
                case "android.permission.READ_WIFI_CREDENTIAL":
                case "android.permission.ACCESS_WIFI_STATE":
                case "android.permission.CHANGE_WIFI_STATE":
                case "android.permission.ACCESS_WIMAX_STATE":
                case "android.permission.CHANGE_WIMAX_STATE":
                case "android.permission.INTERNET":
                case "android.permission.DOWNLOAD_WITHOUT_NOTIFICATION":
                case "android.permission.NFC":
                case "android.permission.RECEIVE_DATA_ACTIVITY_CHANGE":
                    return PermissionCategory.Network;
                // BODY_SENSORS, the widget-binding names and RETRIEVE_WINDOW_CONTENT all return
                // PersonalInfo. The near match RETRIEVE_WINDOW_TOKEN returns Others.
                case "android.permission.BIND_DIRECTORY_SEARCH":
                case "android.permission.BODY_SENSORS":
                case "android.permission.BIND_APPWIDGET":
                case "android.permission.BIND_KEYGUARD_APPWIDGET":
                case "android.permission.RETRIEVE_WINDOW_CONTENT":
                    return PermissionCategory.PersonalInfo;
                // CALL_PHONE returns Phone, while CALL_PRIVILEGED, a different full string, is
                // listed under Others.
                case "android.permission.READ_CALL_LOG":
                case "android.permission.READ_PRIVILEGED_PHONE_STATE":
                case "android.permission.CALL_PHONE":
                case "android.permission.USE_SIP":
                case "android.permission.CONTROL_INCALL_EXPERIENCE":
                case "android.permission.PROCESS_OUTGOING_CALLS":
                case "android.permission.BIND_INCALL_SERVICE":
                case "android.permission.WRITE_CALL_LOG":
                case "android.permission.READ_PHONE_STATE":
                case "android.permission.MODIFY_PHONE_STATE":
                case "android.permission.READ_PRECISE_PHONE_STATE":
                case "android.permission.BIND_CONNECTION_SERVICE":
                    return PermissionCategory.Phone;
                case "android.permission.DISABLE_KEYGUARD":
                    return PermissionCategory.ScreenLock;
                case "android.permission.WRITE_SOCIAL_STREAM":
                case "android.permission.READ_SOCIAL_STREAM":
                    return PermissionCategory.SocialInfo;
                // EXPAND_STATUS_BAR is the only name that returns StatusBar. STATUS_BAR and
                // STATUS_BAR_SERVICE sit in the Others block.
                case "android.permission.EXPAND_STATUS_BAR":
                    return PermissionCategory.StatusBar;
                // MANAGE_DOCUMENTS returns Storage alongside the external storage names.
                // DELETE_CACHE_FILES and ACCESS_CACHE_FILESYSTEM return Others.
                case "android.permission.READ_EXTERNAL_STORAGE":
                case "android.permission.WRITE_EXTERNAL_STORAGE":
                case "android.permission.WRITE_MEDIA_STORAGE":
                case "android.permission.MANAGE_DOCUMENTS":
                    return PermissionCategory.Storage;
                case "android.permission.ACCESS_SUPERUSER":
                    return PermissionCategory.SuperUser;
                case "android.permission.READ_SYNC_STATS":
                case "android.permission.WRITE_SYNC_SETTINGS":
                case "android.permission.READ_SYNC_SETTINGS":
                    return PermissionCategory.SyncSettings;
                // Only SET_TIME_ZONE returns SystemClock; SET_TIME is listed under Others.
                case "android.permission.SET_TIME_ZONE":
                    return PermissionCategory.SystemClock;
                // This is the largest named block apart from Others. Names here are reported as
                // SystemTools, which a caller can tell apart from unlisted names, since those get
                // Others.
                case "android.permission.BLUETOOTH_STACK":
                case "android.permission.CLEAR_APP_CACHE":
                case "android.permission.REMOTE_AUDIO_PLAYBACK":
                case "android.permission.GLOBAL_SEARCH_CONTROL":
                case "android.permission.INTERACT_ACROSS_USERS":
                case "android.permission.SUBSCRIBED_FEEDS_READ":
                case "android.permission.ASEC_DESTROY":
                case "android.permission.MANAGE_USERS":
                case "android.permission.BATTERY_STATS":
                case "android.permission.GLOBAL_SEARCH":
                case "android.permission.NET_TUNNELING":
                case "com.android.launcher3.permission.READ_SETTINGS":
                case "android.permission.DIAGNOSTIC":
                case "android.permission.ASEC_ACCESS":
                case "android.permission.ASEC_CREATE":
                case "android.permission.ASEC_RENAME":
                case "android.permission.NET_ADMIN":
                case "android.permission.BROADCAST_PACKAGE_REMOVED":
                case "android.permission.MOUNT_UNMOUNT_FILESYSTEMS":
                case "android.permission.SUBSCRIBED_FEEDS_WRITE":
                case "android.permission.READ_SEARCH_INDEXABLES":
                case "android.permission.SET_ANIMATION_SCALE":
                case "android.permission.FORCE_STOP_PACKAGES":
                case "android.permission.WRITE_SETTINGS":
                case "android.permission.BROADCAST_STICKY":
                case "android.permission.GET_PACKAGE_SIZE":
                case "android.permission.OEM_UNLOCK_STATE":
                case "android.permission.READ_DREAM_STATE":
                case "android.permission.ACCESS_MOCK_LOCATION":
                case "android.permission.GET_APP_OPS_STATS":
                case "android.permission.WRITE_DREAM_STATE":
                case "android.permission.START_ANY_ACTIVITY":
                case "android.permission.ASEC_MOUNT_UNMOUNT":
                case "android.permission.GET_DETAILED_TASKS":
                case "android.permission.WRITE_APN_SETTINGS":
                case "android.permission.RECOVERY":
                case "android.permission.MOUNT_FORMAT_FILESYSTEMS":
                case "android.permission.SET_SCREEN_COMPATIBILITY":
                case "android.permission.START_TASKS_FROM_RECENTS":
                case "com.android.launcher.permission.INSTALL_SHORTCUT":
                case "com.android.launcher3.permission.WRITE_SETTINGS":
                case "android.permission.SET_WALLPAPER_COMPONENT":
                case "android.permission.ACCESS_LOCATION_EXTRA_COMMANDS":
                case "android.permission.CHANGE_BACKGROUND_DATA_SETTING":
                case "android.permission.INTERACT_ACROSS_USERS_FULL":
                case "android.permission.SET_PREFERRED_APPLICATIONS":
                case "android.permission.MODIFY_APPWIDGET_BIND_PERMISSIONS":
                case "com.android.launcher.permission.UNINSTALL_SHORTCUT":
                    return PermissionCategory.SystemTools;
                case "android.permission.WRITE_USER_DICTIONARY":
                case "android.permission.READ_USER_DICTIONARY":
                    return PermissionCategory.UserDictionary;
                case "com.android.voicemail.permission.ADD_VOICEMAIL":
                case "com.android.voicemail.permission.WRITE_VOICEMAIL":
                case "com.android.voicemail.permission.READ_VOICEMAIL":
                    return PermissionCategory.Voicemail;
                case "android.permission.SET_WALLPAPER":
                case "android.permission.SET_WALLPAPER_HINTS":
                    return PermissionCategory.Wallpaper;
                // Names listed here return Others, the same result as the default branch below.
                // The only observable difference is that these names do not write the debug log
                // line, so moving a name here silences that message without changing what callers
                // receive.
                case "android.permission.CALL_PRIVILEGED":
                case "android.permission.DELETE_PACKAGES":
                case "android.permission.SET_ORIENTATION":
                case "android.permission.WRITE_GSERVICES":
                case "android.permission.SET_INPUT_CALIBRATION":
                case "android.permission.MEDIA_CONTENT_CONTROL":
                case "android.permission.RETRIEVE_WINDOW_TOKEN":
                case "android.permission.MANAGE_NETWORK_POLICY":
                case "android.permission.CAPTURE_AUDIO_HOTWORD":
                case "android.permission.READ_INSTALL_SESSIONS":
                case "android.permission.BIND_PACKAGE_VERIFIER":
                case "android.permission.GET_TOP_ACTIVITY_INFO":
                case "com.android.smspush.WAPPUSH_MANAGER_BIND":
                case "android.permission.MASTER_CLEAR":
                case "android.permission.FACTORY_TEST":
                case "android.permission.CRYPT_KEEPER":
                case "android.permission.MOVE_PACKAGE":
                case "android.permission.DEVICE_POWER":
                case "android.permission.FILTER_EVENTS":
                case "android.permission.FREEZE_SCREEN":
                case "android.permission.INJECT_EVENTS":
                case "android.permission.USER_ACTIVITY":
                case "android.permission.BIND_TV_INPUT":
                case "android.permission.CAPTURE_SECURE_VIDEO_OUTPUT":
                case "android.permission.LAUNCH_TRUST_AGENT_SETTINGS":
                case "android.permission.STATUS_BAR":
                case "android.permission.FORCE_BACK":
                case "android.permission.FRAME_STATS":
                case "android.permission.SERIAL_PORT":
                case "android.permission.UPDATE_LOCK":
                case "android.permission.MODIFY_NETWORK_ACCOUNTING":
                case "android.permission.ACCESS_NETWORK_CONDITIONS":
                case "android.permission.PERFORM_CDMA_PROVISIONING":
                case "android.permission.ACCESS_CHECKIN_PROPERTIES":
                case "com.android.email.permission.ACCESS_PROVIDER":
                case "android.permission.INSTALL_LOCATION_PROVIDER":
                case "com.android.certinstaller.INSTALL_AS_USER":
                case "android.permission.ACCESS_BLUETOOTH_SHARE":
                case "android.permission.CONFIGURE_WIFI_DISPLAY":
                case "android.permission.MANAGE_CA_CERTIFICATES":
                case "android.permission.BIND_VOICE_INTERACTION":
                case "android.permission.INTERNAL_SYSTEM_WINDOW":
                case "android.permission.BROADCAST_CALLLOG_INFO":
                case "android.permission.ACCESS_SURFACE_FLINGER":
                case "android.permission.BIND_REMOTE_DISPLAY":
                case "android.permission.COPY_PROTECTED_DATA":
                case "android.permission.SET_KEYBOARD_LAYOUT":
                case "android.permission.CONFIRM_FULL_BACKUP":
                case "android.permission.PACKAGE_USAGE_STATS":
                case "android.permission.PROVIDE_TRUST_AGENT":
                case "android.permission.CLEAR_APP_USER_DATA":
                case "android.permission.NFC_HANDOVER_STATUS":
                case "android.permission.UPDATE_DEVICE_STATS":
                case "com.android.browser.permission.PRELOAD":
                case "android.permission.MMS_SEND_OUTBOX_MSG":
                case "android.permission.TRUST_LISTENER":
                case "android.permission.BIND_WALLPAPER":
                case "android.permission.CAPTURE_TV_INPUT":
                case "android.permission.BIND_REMOTEVIEWS":
                case "android.permission.BIND_VPN_SERVICE":
                case "android.permission.INSTALL_PACKAGES":
                case "android.permission.BIND_NFC_SERVICE":
                case "android.permission.BIND_JOB_SERVICE":
                case "android.permission.REPORT_SUPERUSER":
                case "android.permission.BIND_TRUST_AGENT":
                case "android.permission.CONTROL_KEYGUARD":
                case "android.permission.READ_INPUT_STATE":
                case "android.permission.CONTROL_WIFI_DISPLAY":
                case "android.permission.CAPTURE_VIDEO_OUTPUT":
                case "android.permission.CAPTURE_AUDIO_OUTPUT":
                case "android.permission.ACCESS_INPUT_FLINGER":
                case "android.permission.MODIFY_AUDIO_ROUTING":
                case "android.permission.MANAGE_DEVICE_ADMINS":
                case "android.permission.ACCESS_NOTIFICATIONS":
                case "android.permission.UPDATE_APP_OPS_STATS":
                case "android.permission.ACCESS_ALL_DOWNLOADS":
                case "android.permission.SET_ACTIVITY_WATCHER":
                case "android.permission.PROCESS_CALLLOG_INFO":
                case "android.permission.INVOKE_CARRIER_SETUP":
                case "android.permission.BIND_NOTIFICATION_LISTENER_SERVICE":
                case "android.permission.ACCESS_CONTENT_PROVIDERS_EXTERNALLY":
                case "android.permission.START_PRINT_SERVICE_CONFIG_ACTIVITY":
                case "android.permission.REBOOT":
                case "android.permission.BACKUP":
                case "android.permission.TV_INPUT_HARDWARE":
                case "android.permission.BIND_INPUT_METHOD":
                case "android.permission.BIND_TEXT_SERVICE":
                case "android.permission.SET_POINTER_SPEED":
                case "android.permission.REQUEST_SUPERUSER":
                case "android.permission.BIND_DEVICE_ADMIN":
                case "android.permission.MANAGE_APP_TOKENS":
                case "android.permission.STOP_APP_SWITCHES":
                case "android.permission.READ_FRAME_BUFFER":
                case "android.permission.STATUS_BAR_SERVICE":
                case "android.permission.BIND_DREAM_SERVICE":
                case "android.permission.BIND_PRINT_SERVICE":
                case "android.permission.DELETE_CACHE_FILES":
                case "android.permission.SET_TIME":
                case "android.permission.HDMI_CEC":
                case "android.permission.SHUTDOWN":
                case "android.permission.CONTROL_LOCATION_UPDATES":
                case "android.permission.GRANT_REVOKE_PERMISSIONS":
                case "android.permission.BROADCAST_SCORE_NETWORKS":
                case "android.permission.MODIFY_PARENTAL_CONTROLS":
                case "android.permission.ALLOW_ANY_CODEC_FOR_PLAYBACK":
                case "android.permission.DOWNLOAD_CACHE_NON_PURGEABLE":
                case "android.permission.MANAGE_MEDIA_PROJECTION":
                case "android.permission.REMOVE_DRM_CERTIFICATES":
                case "android.permission.ACCESS_DRM_CERTIFICATES":
                case "android.permission.MANAGE_VOICE_KEYPHRASES":
                case "android.permission.ACCESS_DOWNLOAD_MANAGER":
                case "android.permission.ACCESS_CACHE_FILESYSTEM":
                case "android.permission.ACCESS_KEYGUARD_SECURE_STORAGE":
                case "android.permission.TEMPORARY_ENABLE_ACCESSIBILITY":
                case "android.permission.CHANGE_COMPONENT_ENABLED_STATE":
                case "com.android.permission.WHITELIST_BLUETOOTH_DEVICE":
                case "com.android.gallery3d.permission.GALLERY_PROVIDER":
                case "android.permission.BIND_ACCESSIBILITY_SERVICE":
                case "android.permission.BIND_PRINT_SPOOLER_SERVICE":
                case "android.permission.READ_NETWORK_USAGE_HISTORY":
                case "android.permission.PACKAGE_VERIFICATION_AGENT":
                case "android.permission.BIND_CONDITION_PROVIDER_SERVICE":
                case "android.permission.SEND_DOWNLOAD_COMPLETED_INTENTS":
                case "com.android.printspooler.permission.ACCESS_ALL_PRINT_JOBS":
                case "android.intent.category.MASTER_CLEAR.permission.C2D_MESSAGE":
                case "android.permission.BRICK":
                case "com.android.launcher3.permission.RECEIVE_LAUNCH_BROADCASTS":
                case "com.android.launcher3.permission.RECEIVE_FIRST_LOAD_BROADCAST":
                case "com.android.server.telecom.permission.REGISTER_CONNECTION_MANAGER":
                case "android.permission.ACCESS_DOWNLOAD_MANAGER_ADVANCED":
                case "com.android.server.telecom.permission.REGISTER_PROVIDER_OR_SUBSCRIPTION":
                    return PermissionCategory.Others;
                // Reached for every string not matched above, including null and names that differ
                // only in case or whitespace.
                default:
                    // String concatenation treats a null permission as empty text, so for null
                    // this logs "Permission  has not defined category" with two spaces instead of
                    // failing on the concatenation. The message string is built on every unmatched
                    // call before Debug is invoked.
                    Miletia.Common.Logging.Logger.GetLogger().Debug("Permission " + permission + " has not defined category");
                    // Unknown names are folded into Others, so the method returns a defined enum
                    // value instead of signalling failure. Callers cannot tell an unlisted
                    // permission from one placed in the Others block, except through the log.
                    return PermissionCategory.Others;
            }
        }
    }
}
