using System;
using System.Collections.Generic;
using Miletia.Dao.Utils.Models;

namespace Miletia.Web.Manager.Models.Options
{
    /// <summary>
    /// The database maintenance panel: database facts shown, and the cleaning settings (stored in
    /// the manager configuration under the clean_* keys).
    /// </summary>
    public class MaintenanceConfigurationModel
    {
        public IList<DatabaseFile> Files { get; set; }
        public IList<DatabaseTable> Tables { get; set; }
        public DatabaseServer Server { get; set; }
        public TimeSpan CleanTime { get; set; }
        public int CleanNotificationMaxDays { get; set; }
        public CleanMonitoringModel Monitoring { get; set; }
        public CleanInventoryModel Inventory { get; set; }
        public CleanTasksModel Tasks { get; set; }
    }

    public class CleanMonitoringModel
    {
        public bool CleanMonitoring { get; set; }
        public int CleanAlertMaxDays { get; set; }
        public bool CleanLowLevelAlerts { get; set; }
        public bool CleanMediumLevelAlerts { get; set; }
        public bool CleanHighLevelAlerts { get; set; }
        public bool CleanDeletedRuleAlerts { get; set; }
        public bool CleanAckedAlerts { get; set; }
    }

    public class CleanInventoryModel
    {
        public bool CleanInventories { get; set; }
        public int CleanInventoryMaxDays { get; set; }
        public bool CleanObsoleteInventories { get; set; }
    }

    public class CleanTasksModel
    {
        public bool CleanTasks { get; set; }
        public int CleanTaskMaxDays { get; set; }
        public bool CleanHiddenTasks { get; set; }
        public bool CleanAckedTasks { get; set; }
        public bool CleanEndedTasks { get; set; }
        public bool CleanNotPersistedTasks { get; set; }
        public bool CleanFailedTasks { get; set; }
        public bool CleanPartialFailedTasks { get; set; }
        public bool CleanStoppedTasks { get; set; }
        public bool CleanObsoleteTasks { get; set; }
    }
}
