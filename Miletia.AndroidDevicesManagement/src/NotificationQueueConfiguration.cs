/*
 * Settings for creating the notification queue: the engine, the DAO factory and whether to reset
 * skipped rows at start.
 */
namespace Miletia.AndroidDevicesManagement;

using Dao;

internal class NotificationQueueConfiguration
{
    public AndroidEngine Engine { get; set; }
    public DaoAndroidFactory DaoFactory { get; set; }
    public bool CleanOnStart { get; set; }
}
