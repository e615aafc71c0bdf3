/*
 * Runs a fixed sequence of data and schema migrations on an existing database, all inside one
 * DaoTransaction supplied by the caller. Update is the only public entry point: it calls each
 * private step in a set order, and every step works either through DAOs built from the same
 * DaoFactory and transaction or through raw SQL on that transaction's NHibernate session. Many SQL
 * steps choose SQL Server or MySQL text from DialectExtensions.IsMySqlDialect. Several steps catch
 * and log their own exceptions so later steps still run, while others let an exception escape to
 * the caller. The only state shared between steps is the static logger and the database rows they
 * change.
 */
using Miletia.Common.PatchManagement.WindowsUpdate;
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Dialect;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.Action;
using Miletia.Manager.AutomaticPolicies.Trigger;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.PatchManagement;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Dao.Utils;
using NHibernate;
using NHibernate.Type;
using ReportingQuery = Miletia.ReportingEngine.Query.ReportingQuery;
using AgentOSFamilyType = Miletia.Manager.Common.Domain.Config.OSFamily;
using AgentOSType = Miletia.Common.OperatingSystemType;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.PatchManagement;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.Common.Domain.Tasks;
using NHibernate.Linq;
using System.IO;
using Miletia.SchedulingEngine.Configuration;
using Miletia.Dao.Repository.Scheduling;
using Miletia.Manager.Common.Domain.Scheduling;

namespace Miletia.Web.Manager.Engine
{
    /// <summary>
    /// Manager for updating an existing database
    /// </summary>
    public static class DatabaseManager
    {
        #region Attributes

        /// <summary>
        /// The logger
        /// </summary>
        private static readonly ILogger _logger;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes the <see cref="DatabaseManager"/> class.
        /// </summary>
        static DatabaseManager()
        {
            // Created once in the static constructor, so every step logs under the DatabaseManager
            // type.
            _logger = Logger.GetLogger(typeof(DatabaseManager));
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Updates the specified database factory.
        /// </summary>
        /// <param name="daoFactory">The database factory.</param>
        /// <param name="daoTransaction">The database transaction.</param>
        public static void Update(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            // All steps share daoTransaction, so each step sees the uncommitted changes of the
            // steps before it. Nothing in this class commits or rolls back; that is left to the
            // caller.
            _logger.Info("##################################### Update database #####################################");

            //Add Level information into registered manual groups.
            //When Web Manager server upgrades for the first time, if your environnement
            //has many levels (>1 level) its imperative to move agents from parent group 
            //to subgroup if you want to keep this property of management.
            InitializeGroupLevels(daoFactory, daoTransaction);

            // This step must run before DropUnusedColumns, because its SQL joins on
            // wp_policies_recipe.Action_Id, which DropUnusedColumns later removes.
            UpdateAutomaticPolicies(daoFactory, daoTransaction);
            
            // Runs before DropUnusedColumns, so any of these constraints on wp_policies_recipe is
            // gone before a column of that table is dropped. SQL Server refuses to drop a column
            // that a constraint still uses.
            DeleteAutomaticPoliciesFK(daoFactory, daoTransaction);

            UpdateNotifications(daoFactory, daoTransaction);

            UpdateApplicationProfiles(daoFactory, daoTransaction);

            UpdateReportingQuery(daoFactory, daoTransaction);

            // Needs only the transaction, because it works by raw SQL on the session.
            UpdateAgentOSFamily(daoTransaction);

            ResetBlockedLicenses(daoFactory, daoTransaction);

            // On SQL Server each drop is guarded by COL_LENGTH, so running Update again does
            // nothing to columns that are already gone.
            DropUnusedColumns(daoTransaction);

            CreateIndexes(daoTransaction);

            WidenJsonColumns(daoTransaction);

            // Can throw out of Update, through CheckFingerprintColumnExists or SingleOrDefault.
            // That skips every step listed after it.
            UpdatePatchManagement(daoFactory, daoTransaction);

            UpdateWindowsUpdateHistoryBadFrenchTranslation(daoFactory, daoTransaction);

            UpdateUnlistmentTasksNotHidden(daoFactory, daoTransaction);

            UpdateLastPulseCurrentUserEmptyField(daoTransaction);

            UpdateMonitoringAlerts(daoTransaction);

            DeleteUnusedConfiguration(daoTransaction);

            // Builds paths from HttpContext.Current, so Update has to run while an HTTP request is
            // being handled.
            CreateCheksumForAllFiles(daoFactory, daoTransaction);

            ForceEnableConstraintsOnTableToClean(daoFactory, daoTransaction);

            UpdateScheduledConfiguration(daoFactory, daoTransaction);

            // Reads clean_alert_max_days before EnableClean runs, so it uses whatever value was
            // already stored.
            AckOldMonitoringIncident(daoFactory, daoTransaction);

            EnableClean(daoFactory, daoTransaction);

            _logger.Info("################################## End of database update #################################");
        }

        /// <summary>
        /// Writes true for each of these sixteen clean_ keys. No current value is read first, so
        /// every run of Update switches them all back on.
        /// </summary>
        private static void EnableClean(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            // The configuration DAO is built on the same transaction, so these writes commit or
            // roll back together with the other migrations.
            DaoManagerConfiguration daoConfig = daoFactory.CreateDaoManagerConfiguration(daoTransaction);

            daoConfig.SaveConfiguration("clean_enabled", true);
            daoConfig.SaveConfiguration("clean_acked_alerts", true);
            daoConfig.SaveConfiguration("clean_acked_tasks", true);
            daoConfig.SaveConfiguration("clean_deletedrule_alerts", true);
            daoConfig.SaveConfiguration("clean_ended_tasks", true);
            daoConfig.SaveConfiguration("clean_failed_tasks", true);
            daoConfig.SaveConfiguration("clean_hidden_tasks", true);
            daoConfig.SaveConfiguration("clean_highlevel_alerts", true);
            daoConfig.SaveConfiguration("clean_lowlevel_alerts", true);
            daoConfig.SaveConfiguration("clean_mediumlevel_alerts", true);
            daoConfig.SaveConfiguration("clean_monitoring", true);
            daoConfig.SaveConfiguration("clean_notpersisted_tasks", true);
            daoConfig.SaveConfiguration("clean_obsolete_tasks", true);
            daoConfig.SaveConfiguration("clean_partialfailed_tasks", true);
            daoConfig.SaveConfiguration("clean_stopped_tasks", true);
            daoConfig.SaveConfiguration("clean_tasks", true);
        }

        /// <summary>
        /// First marks as acknowledged the closed incidents older than the configured number of
        /// days. Then it marks the unacknowledged monitoring alerts that fall inside an
        /// acknowledged incident of the same rule and agent.
        /// </summary>
        private static void AckOldMonitoringIncident(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            _logger.Info("################################## Start Ack Old Monitoring Incident #################################");

            try
            {
                // Example: with days = 30, limit is 30 days before the current UTC time. A Status
                // 1 incident that ended 31 days ago is acked; one that ended 29 days ago is not.
                // With days = 0, the limit is the current time.
                DaoManagerConfiguration.GetConfig("clean_alert_max_days", out int days);
                DateTime limit = DateTime.UtcNow.AddDays(-days);

                // Ack incidents
                string sqlAckIncidents = "UPDATE [dbo].[wp_incident_management] SET [Ack] = 1 WHERE [Ack] = 0 AND [Status] = 1 AND [EndDate] < :date";
                // The MySQL text has the same logic without brackets or the dbo schema. The :date
                // parameter is bound the same way for both.
                if (DialectExtensions.IsMySqlDialect)
                    sqlAckIncidents = "UPDATE wp_incident_management SET Ack = 1 WHERE Ack = 0 AND Status = 1 AND EndDate < :date";
                // ExecuteUpdate returns the number of affected rows, which is logged below.
                int updatedOldIncidentsCount = daoTransaction.Session
                    .CreateSQLQuery(sqlAckIncidents)
                    .SetParameter("date", limit)
                    .ExecuteUpdate();

                _logger.Info($"{updatedOldIncidentsCount} incidents acked");

                // Runs after the incident update, so it also matches incidents acked a moment ago.
                // BETWEEN includes both ends: an alert dated exactly at StartDate or EndDate
                // counts as inside.
                string sqlAckMonitoringAlert = @"
                    UPDATE [dbo].[wp_monitoring_rule_alert]
                    SET [Ack] = 1
                    WHERE [Ack] = 0 AND EXISTS (
                        SELECT 1 FROM [dbo].[wp_incident_management] i
                        WHERE i.[Ack] = 1 AND i.[Status] = 1
                          AND [wp_monitoring_rule_alert].[MonitoringRule_Id] = i.[MonitoringRule_Id]
                          AND [wp_monitoring_rule_alert].[Agent_Id] = i.[Agent_Id]
                          AND [wp_monitoring_rule_alert].[DateAlert] BETWEEN i.[StartDate] AND i.[EndDate]
                    )";
                // MySQL needs the alias a on the updated table to refer to it inside the
                // correlated EXISTS subquery.
                if (DialectExtensions.IsMySqlDialect)
                    sqlAckMonitoringAlert = @"
                    UPDATE wp_monitoring_rule_alert a
                    SET a.Ack = 1
                    WHERE a.Ack = 0 AND EXISTS (
                        SELECT 1 FROM wp_incident_management i
                        WHERE i.Ack = 1 AND i.Status = 1
                          AND a.MonitoringRule_Id = i.MonitoringRule_Id
                          AND a.Agent_Id = i.Agent_Id
                          AND a.DateAlert BETWEEN i.StartDate AND i.EndDate
                    )";

                // The int returned by ExecuteRawSql is logged as the number of alerts acked.
                int updatedOldMonitoringAlertCount = QueryUtils.ExecuteRawSql(daoTransaction.Session, sqlAckMonitoringAlert);

                _logger.Info($"{updatedOldMonitoringAlertCount} monitoring alerts acked");
            }
            catch(Exception exception)
            {
                // A failure in either statement is logged and Update goes on. If only the second
                // statement fails, the incidents acked by the first stay changed in the
                // transaction.
                _logger.Error(exception);
            }

            _logger.Info("################################## End Ack Old Monitoring Incident #################################");
        }

        /// <summary>
        /// Re-enables every check and foreign key constraint on each table listed in
        /// DatabaseCleaner.TablesToClean. WITH NOCHECK means rows already in the table are not
        /// validated against those constraints.
        /// </summary>
        private static void ForceEnableConstraintsOnTableToClean(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            _logger.Info("################################## Start enable constraints on table to clean #################################");
            try
            {
                // Table names come from the static list and are joined straight into the SQL text.
                foreach (string tableName in Miletia.Web.Manager.Pulse.DatabaseCleaner.TablesToClean)
                {
                    // Example: for a table wp_x the statement is "ALTER TABLE wp_x WITH NOCHECK
                    // CHECK CONSTRAINT ALL;".
                    string sqlEnableConstraints = "ALTER TABLE " + tableName + " WITH NOCHECK CHECK CONSTRAINT ALL;";
                    QueryUtils.ExecuteRawSql(daoTransaction.Session, sqlEnableConstraints);
                }
            }
            catch (Exception exception)
            {
                // A single try surrounds the whole loop, so the first failing table stops the
                // remaining tables. Constraints already enabled stay enabled.
                _logger.Error(exception);
            }
            _logger.Info("################################## END enable constraints on table to clean #################################");
        }

        /// <summary>
        /// Initializes the group levels by themselves.
        /// </summary>
        /// <param name="daoFactory">The database factory.</param>
        /// <param name="daoTransaction">The transaction.</param>
        private static void InitializeGroupLevels(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            // Only manual groups that have no level are loaded, so a later run touches only groups
            // still lacking one.
            DaoGroupManual daoGroup = daoFactory.Create<DaoGroupManual>(daoTransaction);

            IList<GroupManual> groupsManualWithoutLevel = daoGroup.GetAllManualWithoutLevel();

            // No group lacks a level, so there is nothing to compute.
            if (groupsManualWithoutLevel.Count == 0) return;

            foreach (GroupManual groupManual in groupsManualWithoutLevel)
            {
                // The level is derived from the group itself through GroupsUtils, then saved one
                // group at a time on the shared transaction.
                groupManual.Level = GroupsUtils.ComputeGroupLevel(groupManual);
                daoGroup.Update(groupManual);
            }
        }

        /// <summary>
        /// Fills the SHA-256 checksum for every stored file record that has none. It hashes the
        /// file on disk: engine files sit under the web root in their own folder, and other files
        /// sit in the repository folder named by their Guid.
        /// </summary>
        private static void CreateCheksumForAllFiles(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            DaoFileBase fileDao = daoFactory.Create<DaoFileBase>(daoTransaction);

            IList<FileBasePoco> fileBaseList = fileDao.GetAllWithoutChecksum();

            // MapPath("/") gives the physical root of the site. Engine file paths are built
            // relative to it.
            DirectoryInfo root = new DirectoryInfo(System.Web.HttpContext.Current.Server.MapPath("/"));
            foreach (FileBasePoco fileBase in fileBaseList)
            {
                FileInfo file = null;

                FileEnginePoco fileEngine = fileBase as FileEnginePoco;
                if (fileEngine != null)
                {
                    // An engine file without a folder can't be located, so it is logged and left
                    // without a checksum.
                    if (string.IsNullOrWhiteSpace(fileEngine.FolderName))
                    {
                        _logger.Warn("There is an FileEnginePoco in the database that has no set folder");
                        continue;
                    }

                    // Example: root C:\site, FolderName "engines" and Filename "a.exe" give
                    // C:\site\engines\a.exe.
                    file = new FileInfo(Path.Combine(Path.Combine(root.FullName, fileEngine.FolderName), fileBase.Filename));
                }
                else
                {
                    // Repository files are named by the record's Guid in its default hyphenated
                    // string form, not by their Filename.
                    file = new FileInfo(Path.Combine(DaoFileBase.GetRepositoryFileFolder(), fileBase.Guid.ToString()));
                }

                // A file missing on disk is skipped silently. Its record keeps no checksum, so
                // GetAllWithoutChecksum returns it again on the next run.
                if (file != null && file.Exists)
                {
                    // The checksum is taken over the file's bytes with Sha256 and saved
                    // immediately through the same DAO.
                    fileBase.Checksum = Utils.GetThumbprint(file, Miletia.Common.Utils.HashAlgorithmType.Sha256);
                    fileDao.Update(fileBase);
                }
            }
        }

        /// <summary>
        /// Removes the one configuration row that has this Id. Errors are logged and do not stop
        /// Update.
        /// </summary>
        private static void DeleteUnusedConfiguration(DaoTransaction daoTransaction)
        {
            try
            {
                // Can be rerun: once the row is gone, the DELETE simply affects no rows.
                string sqlDeleteUnusedConfiguration = "DELETE FROM [dbo].[wp_config] WHERE [Id] = 'show_hidden_task'";
                daoTransaction.Session.CreateSQLQuery(sqlDeleteUnusedConfiguration).ExecuteUpdate();
            }
            catch (Exception exception)
            {
                _logger.Error("Error during removing unused configuration", exception);
            }
        }

        /// <summary>
        /// Copies DateAlert into LocalDateAlert for alerts that have no local date.
        /// </summary>
        private static void UpdateMonitoringAlerts(DaoTransaction daoTransaction)
        {
            try
            {
                // Only rows where LocalDateAlert is NULL match, so a rerun changes only alerts
                // that are still unset.
                string sqlUpdateLocalDateAlertNull = "UPDATE [dbo].[wp_monitoring_rule_alert] SET [LocalDateAlert] = [DateAlert] WHERE [LocalDateAlert] IS NULL";
                if (DialectExtensions.IsMySqlDialect)
                    sqlUpdateLocalDateAlertNull = "UPDATE wp_monitoring_rule_alert SET LocalDateAlert = DateAlert WHERE LocalDateAlert IS NULL";
                daoTransaction.Session.CreateSQLQuery(sqlUpdateLocalDateAlertNull).ExecuteUpdate();
            }
            catch (Exception exception)
            {
                _logger.Error("Error during update of date of old monitoring alerts", exception);
            }
        }

        /// <summary>
        /// Sets OperatingSystemFamily from OperatingSystemType, only for agents whose family is
        /// still None, so a family already set is never overwritten. Each of the four families has
        /// its own try, so one failing update does not block the others.
        /// </summary>
        private static void UpdateAgentOSFamily(DaoTransaction daoTransaction)
        {
            // Windows > 10 majeur => 1 mineur => 0
            try
            {
                // Enum values are formatted as ints into the SQL. Example: an agent with type
                // WindowsXP and family None gets the Windows family value. The SQL Server text is
                // built on both dialects but only run on SQL Server.
                string sqlUpdateWindowsAgent = string.Format("UPDATE [dbo].[wp_agent] SET [OperatingSystemFamily] = {0} WHERE [OperatingSystemFamily] = {1} AND [OperatingSystemType] IN ({2}, {3}, {4})", (int)AgentOSFamilyType.Windows, (int)AgentOSFamilyType.None, (int)AgentOSType.Windows2000, (int)AgentOSType.WindowsXP, (int)AgentOSType.Windows2003);
                // On MySQL the same update goes through the helper, which passes the values as
                // parameters.
                if (DialectExtensions.IsMySqlDialect)
                    UpdateAgentOSFamilyMySql(daoTransaction, AgentOSFamilyType.Windows, AgentOSType.Windows2000, AgentOSType.WindowsXP, AgentOSType.Windows2003);
                else
                    daoTransaction.Session.CreateSQLQuery(sqlUpdateWindowsAgent).ExecuteUpdate();
            }
            catch (Exception exception)
            {
                _logger.Error("Error during setting OS Family for Windows agents", exception);
            }

            // Linux > 3 majeur => 2 mineur => 0
            try
            {
                // The Linux family is assigned to three types: Linux, Solaris and Aix.
                string sqlUpdateLinuxAgent = string.Format("UPDATE [dbo].[wp_agent] SET [OperatingSystemFamily] = {0} WHERE [OperatingSystemFamily] = {1} AND [OperatingSystemType] IN ({2}, {3}, {4})", (int)AgentOSFamilyType.Linux, (int)AgentOSFamilyType.None, (int)AgentOSType.Linux, (int)AgentOSType.Solaris, (int)AgentOSType.Aix);
                if (DialectExtensions.IsMySqlDialect)
                    UpdateAgentOSFamilyMySql(daoTransaction, AgentOSFamilyType.Linux, AgentOSType.Linux, AgentOSType.Solaris, AgentOSType.Aix);
                else
                    daoTransaction.Session.CreateSQLQuery(sqlUpdateLinuxAgent).ExecuteUpdate();
            }
            catch (Exception exception)
            {
                _logger.Error("Error during setting OS Family for Linux agents", exception);
            }

            // MacOS > 4 majeur => 3 mineur => 0
            try
            {
                // The Mac family has a single type, so the IN list holds one value.
                string sqlUpdateMacAgent = string.Format("UPDATE [dbo].[wp_agent] SET [OperatingSystemFamily] = {0} WHERE [OperatingSystemFamily] = {1} AND [OperatingSystemType] IN ({2})",(int)AgentOSFamilyType.Mac, (int)AgentOSFamilyType.None, (int)AgentOSType.Mac);
                if (DialectExtensions.IsMySqlDialect)
                    UpdateAgentOSFamilyMySql(daoTransaction, AgentOSFamilyType.Mac, AgentOSType.Mac);
                else
                    daoTransaction.Session.CreateSQLQuery(sqlUpdateMacAgent).ExecuteUpdate();
            }
            catch (Exception exception)
            {
                _logger.Error("Error during setting OS Family for MacOS agents", exception);
            }

            // Android > 5 majeur => 4 mineur => 0
            try
            {
                // The Android family is also one type. Devices are stored in the same wp_agent
                // table.
                string sqlUpdateAndroidDevices = string.Format("UPDATE [dbo].[wp_agent] SET [OperatingSystemFamily] = {0} WHERE [OperatingSystemFamily] = {1} AND [OperatingSystemType] IN ({2})", (int)AgentOSFamilyType.Android, (int)AgentOSFamilyType.None, (int)AgentOSType.Android);
                if (DialectExtensions.IsMySqlDialect)
                    UpdateAgentOSFamilyMySql(daoTransaction, AgentOSFamilyType.Android, AgentOSType.Android);
                else
                    daoTransaction.Session.CreateSQLQuery(sqlUpdateAndroidDevices).ExecuteUpdate();
            }
            catch (Exception exception)
            {
                _logger.Error("Error during setting OS Family for Android devices", exception);
            }
        }

        /// <summary>
        /// The MySQL form of one family's UPDATE in UpdateAgentOSFamily, with its values as
        /// parameters.
        /// </summary>
        private static void UpdateAgentOSFamilyMySql(DaoTransaction daoTransaction, AgentOSFamilyType family, params AgentOSType[] types)
        {
            // SetParameterList expands :types into one placeholder per value. The enums are cast
            // to int to match the stored integers. Example: the Linux call binds three values, the
            // Mac call binds one.
            daoTransaction.Session.CreateSQLQuery("UPDATE wp_agent SET OperatingSystemFamily = :family WHERE OperatingSystemFamily = :none AND OperatingSystemType IN (:types)")
                .SetParameter("family", (int)family)
                .SetParameter("none", (int)AgentOSFamilyType.None)
                .SetParameterList("types", types.Select(x => (int)x).ToArray())
                .ExecuteUpdate();
        }

        /// <summary>
        /// Sets CurrentUser to NULL when it is empty or does not begin with CHAR(123), the opening
        /// brace. Only values that start with a brace are kept.
        /// </summary>
        private static void UpdateLastPulseCurrentUserEmptyField(DaoTransaction daoTransaction)
        {
            // Rows already NULL match neither test, because comparisons with NULL are not true, so
            // they stay as they are.
            string sqlUpdateEmptyCurrentUser =
                "UPDATE [dbo].[wp_lastpulse] SET [CurrentUser] = NULL WHERE [CurrentUser] = '' OR [CurrentUser] not like CHAR(123)+'%'";
            // MySQL builds the pattern with CONCAT, because + is arithmetic there rather than
            // string concatenation.
            if (DialectExtensions.IsMySqlDialect)
                sqlUpdateEmptyCurrentUser = "UPDATE wp_lastpulse SET CurrentUser = NULL WHERE CurrentUser = '' OR CurrentUser NOT LIKE CONCAT(CHAR(123), '%')";
            try
            {
                daoTransaction.Session.CreateSQLQuery(sqlUpdateEmptyCurrentUser).ExecuteUpdate();
            }
            catch (Exception exception)
            {
                _logger.Error("Error during setting empty values to null for LastPulse - CurrentUser", exception);
            }
        }

        /// <summary>
        /// The T-SQL query returns 1 only when the table exists and still has a Fingerprint column.
        /// In that case the method throws.
        /// </summary>
        private static void CheckFingerprintColumnExists(DaoTransaction daoTransaction)
        {
            string checkFingerprintColumnExistsQuery = "SELECT 1 WHERE OBJECT_ID('wp_pm_wu_agent_history_entry') IS NOT NULL and COL_LENGTH('wp_pm_wu_agent_history_entry','Fingerprint') IS NOT NULL";
            if(daoTransaction.Session.CreateSQLQuery(checkFingerprintColumnExistsQuery).UniqueResult<int>() == 1)
            {
                // Neither UpdatePatchManagement nor Update catches this exception, so it reaches
                // the caller of Update and the later steps do not run.
                throw new Exception("The column Fingerprint still exists in the table wp_pm_wu_agent_history_entry");
            }
        }

        private static void UpdatePatchManagement(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            // The check is T-SQL: only a SQL Server database can hold the old column.
            if (DaoHelper.NhibernateDialect == "NHibernate.Dialect.MsSql2008Dialect")
                CheckFingerprintColumnExists(daoTransaction);
            // For each agent update picked for migration, the Category is set from the identifier
            // of its single ProductFamily category.
            DaoPatchManagement daoPM = daoFactory.Create<DaoPatchManagement>(daoTransaction);
            foreach(AgentUpdatePoco agentUpdate in daoPM.GetUpdatesClassificationsForMigration())
            {
                // An entry is skipped when the entry, its Update or its category list is null, or
                // when the list is empty.
                var categories = agentUpdate?.Update?.Categories;
                if(categories == null || categories.Count == 0)
                {
                    continue;
                }

                // SingleOrDefault gives null when there is no ProductFamily category. It throws
                // when there are two or more, and that exception leaves Update.
                var secondCategory = categories
                    .Where(x => x.Type == CategoryType.ProductFamily)
                    .Select(x => x.Identifier)
                    .SingleOrDefault();

                // string.Format turns a null identifier into an empty string, which falls to
                // default. ToLower makes an upper-case identifier match the lower-case cases.
                switch(string.Format("{0}", secondCategory).ToLower())
                {
                    case "e0789628-ce08-4437-be74-2495b842f43b":
                        agentUpdate.Category = UpdateCategory.CommonUpdate;
                        break;
                    case "ebfc1fc5-71a4-4f7b-9aca-3b9a503104a0":
                        agentUpdate.Category = UpdateCategory.CriticalUpdate;
                        break;
                    case "e6cf1350-c01b-414d-a61f-263d14d133b4":
                    case "0fa1201d-4330-4fa8-8ae9-b877473b6441":
                    case "cd5ffd1e-e932-4e3a-bf74-18bf0b1bbd83":
                        agentUpdate.Category = UpdateCategory.SecurityUpdate;
                        break;
                    case "68c5b0a3-d1a6-4553-ae49-01d3a7827828":
                    case "b54e7d24-7add-428f-8b75-90a396fa584f":
                    case "28bc880e-0592-4cbf-8f95-c79b17911d5f":
                    case "b4832bd8-e735-4761-8daf-37f882276dab":
                        agentUpdate.Category = UpdateCategory.DriversUpdate;
                        break;
                    // Inside the foreach, continue skips the save below, so identifiers not listed
                    // here leave the entry unchanged.
                    default:
                        continue;
                }
                // Only entries given a category by the switch are written back.
                daoPM.Update(agentUpdate);
            }
        }

        /// <summary>
        /// Rebuilds KBArticle from the title of Windows Update history entries whose titles use the
        /// "Ko" form. Each found entry is saved afterwards.
        /// </summary>
        private static void UpdateWindowsUpdateHistoryBadFrenchTranslation(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            DaoPatchManagement daoPM = daoFactory.Create<DaoPatchManagement>(daoTransaction);
            IList<UpdateHistoryEntryPoco> histories = daoPM.GetWindowsUpdatesHistoryWithBadTranslation();

            // A null or empty result is logged and ends the step.
            if(histories is null || histories.Count == 0)
            {
                _logger.Info("No Windows Update History entries with bad French translation found.");
                return;
            }

            _logger.Info($"Found {histories.Count} Windows Update History entries with bad French translation.");
            
            foreach(UpdateHistoryEntryPoco hist in histories)
            {
                // The first pattern wants digits, whitespace, then ko, ignoring case. Example:
                // title "Update 123456 KO" gives KBArticle "KB123456".
                var match = Utils.MatchRegex(hist.Title, @"(?<KB>[0-9]+)\s+ko", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if(match != null && match.Success)
                {
                    hist.KBArticle = $"KB{match.Groups["KB"].Value}";
                }
                else
                {
                    // Tried only when the first pattern fails. It wants Ko directly followed by
                    // digits: "Ko123456" gives "KB123456". The null check covers MatchRegex
                    // returning no match object.
                    match = Utils.MatchRegex(hist.Title, @"Ko(?<KB>[0-9]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if(match != null && match.Success)
                    {
                        hist.KBArticle = $"KB{match.Groups["KB"].Value}";
                    }
                }
                // Every entry is saved, including one that matched neither pattern and so keeps
                // its previous KBArticle.
                daoPM.Update(hist);
            }
        }

        /// <summary>
        /// Deletes legacy foreign key constraints from `wp_policies_recipe`.
        /// </summary>
        /// <param name="daoFactory">The DAO factory.</param>
        /// <param name="daoTransaction">The DAO transaction.</param>
        private static void DeleteAutomaticPoliciesFK(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            // Each statement checks OBJECT_ID with type 'F' first, so dropping a constraint that
            // is already gone does nothing, and Update can run again.
            string sqlDeleteIndexActionIdFK = @"IF (OBJECT_ID('[dbo].[FKC81793F74DE3515F]', 'F') IS NOT NULL)
                            BEGIN
                                ALTER TABLE [dbo].[wp_policies_recipe] DROP CONSTRAINT [FKC81793F74DE3515F]
                            END";

            string sqlDeleteIndexActionSettingIdFK = @"IF (OBJECT_ID('[dbo].[FKC81793F7216AC8AE]', 'F') IS NOT NULL)
                            BEGIN
                                ALTER TABLE [dbo].[wp_policies_recipe] DROP CONSTRAINT [FKC81793F7216AC8AE]
                            END";

            string sqlDeleteIndexTriggerSettingIdFK = @"IF (OBJECT_ID('[dbo].[FK53DA168DAF966548]', 'F') IS NOT NULL)
                            BEGIN
                                ALTER TABLE [dbo].[wp_policies_recipe] DROP CONSTRAINT [FK53DA168DAF966548]
                            END";

            // The three drops run in this order.
            string[] sqlQueries = new[] { sqlDeleteIndexActionIdFK, sqlDeleteIndexActionSettingIdFK, sqlDeleteIndexTriggerSettingIdFK };

            // Each drop has its own try, so one failure is logged and the remaining drops still
            // run.
            foreach(string sqlDeleteIndex in sqlQueries)
            {
                try
                {
                    daoTransaction.Session.CreateSQLQuery(sqlDeleteIndex).ExecuteUpdate();
                }
                catch(Exception exception)
                {
                    _logger.Error("Unable to create this index: " + sqlDeleteIndex, exception);
                }
            }
        }

        /// <summary>
        /// Creates five nonclustered indexes on the task tables, skipping any that already exist.
        /// </summary>
        private static void CreateIndexes(DaoTransaction daoTransaction)
        {
            // LIKE with a leading % also accepts a name that only ends with the given text, and in
            // LIKE the underscore matches any single character.
            string sqlCreateIndexTaskCommandTaskId = @"IF NOT EXISTS(SELECT * FROM sys.indexes WHERE name LIKE '%TaskId_Index' AND object_id = OBJECT_ID('wp_task_command'))
                                BEGIN
                                    CREATE NONCLUSTERED INDEX [TaskId_Index] ON [wp_task_command] ([Task_Id])
                                END";
            string sqlCreateIndexTaskCommandResponse = @"IF NOT EXISTS(SELECT * FROM sys.indexes WHERE name LIKE '%TaskCommandResponse_Index' AND object_id = OBJECT_ID('wp_task_command_response'))
                                BEGIN
		                            CREATE NONCLUSTERED INDEX [TaskCommandResponse_Index] ON [wp_task_command_response] ([Agent_Id],[DateStart]) INCLUDE ([Task_Id])
	                            END";
            string sqlCreateIndexTaskTemplateId = @"IF NOT EXISTS(SELECT * FROM sys.indexes WHERE name LIKE '%TaskTemplateId_Index' AND object_id = OBJECT_ID('wp_task'))
                                BEGIN
		                            CREATE NONCLUSTERED INDEX [TaskTemplateId_Index] ON [wp_task] ([TemplateSource_Id])
	                            END";
            string sqlCreateIndexTaskTemplateId2 = @"IF NOT EXISTS(SELECT * FROM sys.indexes WHERE name LIKE '%TaskTemplateId_Index2' AND object_id = OBJECT_ID('wp_task'))
                                BEGIN
		                            CREATE NONCLUSTERED INDEX [TaskTemplateId_Index2] ON [wp_task] ([TemplateSource_Id],[State])
	                            END";
            string sqlCreateIndexTaskTemplateId3 = @"IF NOT EXISTS(SELECT * FROM sys.indexes WHERE name LIKE '%TaskTemplateId_Index3' AND object_id = OBJECT_ID('wp_task'))
                                BEGIN
		                            CREATE NONCLUSTERED INDEX [TaskTemplateId_Index3] ON [wp_task] ([State]) INCLUDE ([TemplateSource_Id])
	                            END";
            // SQL Server uses the guarded T-SQL batches above. On MySQL they are replaced by
            // single statements carrying IF NOT EXISTS.
            var queries = new[] { sqlCreateIndexTaskCommandTaskId, sqlCreateIndexTaskCommandResponse, sqlCreateIndexTaskTemplateId, sqlCreateIndexTaskTemplateId2, sqlCreateIndexTaskTemplateId3 };
            // MySQL has no INCLUDE column: the included column ends the index key instead.
            if (DialectExtensions.IsMySqlDialect)
                queries = new[]
                {
                    "CREATE INDEX IF NOT EXISTS TaskId_Index ON wp_task_command (Task_Id)",
                    "CREATE INDEX IF NOT EXISTS TaskCommandResponse_Index ON wp_task_command_response (Agent_Id, DateStart, Task_Id)",
                    "CREATE INDEX IF NOT EXISTS TaskTemplateId_Index ON wp_task (TemplateSource_Id)",
                    "CREATE INDEX IF NOT EXISTS TaskTemplateId_Index2 ON wp_task (TemplateSource_Id, State)",
                    "CREATE INDEX IF NOT EXISTS TaskTemplateId_Index3 ON wp_task (State, TemplateSource_Id)"
                };
            // Each index has its own try, so one failure is logged and the other indexes are still
            // created.
            foreach(string query in queries)
            {
                try
                {
                    daoTransaction.Session.CreateSQLQuery(query).ExecuteUpdate();
                }
                catch(Exception exception)
                {
                    _logger.Error("Unable to create this index: " + query, exception);
                }
            }
        }

        /// <summary>
        /// SchemaUpdate adds columns but changes none: on MySQL a JSON column made before it had
        /// its length (SchemaUtils.JsonLength) is still VARCHAR(255), too short for a device's
        /// JSON, and is widened here to the mapped type, keeping its nullability.
        /// </summary>
        private static void WidenJsonColumns(DaoTransaction daoTransaction)
        {
            // Other dialects keep their column types unchanged, so the step ends here.
            if (!DialectExtensions.IsMySqlDialect)
                return;

            // Each entry is "table.column" and is split on the dot. Example: "wp_pm_queue.Data"
            // gives table wp_pm_queue and column Data.
            string[] columns = { "wp_lastpulse.CurrentUser", "wp_pm_agent_info.LastUpdatesCheckError", "wp_pm_agent_info.AvailableUpdates", "wp_pm_queue.Data",
                "wp_pm_wu_localization.MoreInfoUrls", "wp_task_command_response.Result", "wp_firewall.Rules" };
            foreach (string[] column in columns.Select(x => x.Split('.')))
            {
                try
                {
                    // A value comes back only when the column exists in the current database and
                    // is still varchar. A column that was already widened, or is missing, gives
                    // null and is skipped, so a rerun changes nothing.
                    string nullable = daoTransaction.Session
                        .CreateSQLQuery("SELECT IS_NULLABLE FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = :table AND COLUMN_NAME = :column AND DATA_TYPE = 'varchar'")
                        .SetParameter("table", column[0])
                        .SetParameter("column", column[1])
                        .UniqueResult<string>();
                    if (nullable != null)
                    {
                        // Example: IS_NULLABLE "NO" for wp_firewall.Rules gives "ALTER TABLE
                        // wp_firewall MODIFY Rules MEDIUMTEXT NOT NULL".
                        daoTransaction.Session.CreateSQLQuery("ALTER TABLE " + column[0] + " MODIFY " + column[1] + " MEDIUMTEXT " + (nullable == "YES" ? "NULL" : "NOT NULL")).ExecuteUpdate();
                        _logger.Info("Column " + column[1] + " of table " + column[0] + " widened");
                    }
                }
                catch (Exception exception)
                {
                    // Each column has its own try, so a failure on one column is logged and the
                    // others are still widened.
                    _logger.Error("Unable to widen column " + column[1] + " of table " + column[0], exception);
                }
            }
        }

        private static void DropUnusedColumns(DaoTransaction daoTransaction)
        {
            // Keyed by table, so the map holds one column per table. A second Add for the same
            // table would throw ArgumentException.
            Dictionary<string, string> columnsToDelete = new Dictionary<string, string>();
            columnsToDelete.Add("wp_agent", "AutologonDefaultPassword");
            columnsToDelete.Add("wp_policies_recipe", "Action_Id");
            columnsToDelete.Add("wp_schedule_configuration", "NextPublication");

            foreach(var entry in columnsToDelete)
            {
                try
                {
                    // Example: the first entry gives "IF COL_LENGTH('wp_agent',
                    // 'AutologonDefaultPassword') IS NOT NULL BEGIN ALTER TABLE wp_agent DROP
                    // COLUMN AutologonDefaultPassword END".
                    string sqlDropColumn = "IF COL_LENGTH('" + entry.Key + "', '" + entry.Value + "') IS NOT NULL BEGIN ALTER TABLE " + entry.Key + " DROP COLUMN " + entry.Value + " END";
                    // The log line depends only on the count ExecuteUpdate returns, not on whether
                    // COL_LENGTH found the column.
                    if(daoTransaction.Session.CreateSQLQuery(sqlDropColumn).ExecuteUpdate() >= 0)
                        _logger.Info("Column " + entry.Value + " deleted in table " + entry.Key);
                }
                catch(Exception exception)
                {
                    _logger.Error("Unable to delete column " + entry.Value + " in table " + entry.Key, exception);
                }
            }
        }

        /// <summary>
        /// Deletes the bad identication hash agents (if theyre valid and if they send a new hash, they will be registered with that new hash)
        /// </summary>
        /// <param name="daoFactory">The database factory.</param>
        /// <param name="daoTransaction">The database transaction.</param>
        private static void DeleteBadIdenticationHashAgents(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            // Deletes only the last pulse of the agents that qualify. The agent rows themselves
            // are kept.
            DaoAgent daoAgent = daoFactory.CreateDaoAgent(daoTransaction);
            DaoAgentPulse daoPulse = daoFactory.CreateDaoAgentPulse(daoTransaction);

            IList<AgentPoco> agents = daoAgent.GetAll();

            // The total count of agents is logged before any agent is checked.
            _logger.Info("UPDATE - {0} agents found in database !", agents.Count);

            foreach (AgentPoco agent in agents)
            {
                // An agent qualifies when GeneratedHash is blank but SavedHash is set, or when
                // GeneratedHash equals the string form of Guid.Empty.
                if((string.IsNullOrWhiteSpace(agent.GeneratedHash) && !string.IsNullOrWhiteSpace(agent.SavedHash)) || agent.GeneratedHash == Guid.Empty.ToString())
                {
                    _logger.Info("UPDATE - Delete last pulse for agent {0} !", agent.AgentIdentifier);

                    // The pulse is looked up per agent through the pulse DAO on the same
                    // transaction.
                    AgentPulsePoco lastPulse = daoPulse.Get(agent);
                    try {
                        daoPulse.Delete(lastPulse);
                    }
                    catch(Exception e)
                    {
                        // A failed delete is logged at Info level and the loop goes on with the
                        // next agent.
                        _logger.Info($"UPDATE Error - Unable to delete last pulse for agent {agent.AgentIdentifier} !", e);
                    }
                }
            }
        }

        /// <summary>
        /// True only for a recipe with no recorded run: LastRunningDate is DateTime.MinValue and
        /// TotalRunCount is 0.
        /// </summary>
        private static bool AllowUpdateRecipeInfo(RecipePoco recipe)
        {
            return recipe.LastRunningDate == DateTime.MinValue && recipe.TotalRunCount == 0;
        }

        private static void UpdateAutomaticPolicies(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            // All recipes are loaded once. The three passes below work on this same in-memory
            // list.
            DaoRecipe daoRecipe = daoFactory.CreateDaoRecipe(daoTransaction);
            DaoNotification daoNotification = daoFactory.CreateDaoNotification(daoTransaction);

            IList<RecipePoco> recipes = daoRecipe.GetAll();

            // UPDATE...FROM is T-SQL. Example: recipe Id 7 whose old Action_Id is 42 makes
            // settings row 42 get Action_Id 7, if that row had none. The list loaded above is not
            // reloaded after this raw SQL.
            if (recipes.Count(x => x.ActionSetting == null || x.ActionsSetting == null || x.ActionsSetting.Count == 0) > 0)
            {
                string sqlUpdateActionId = @"update wp_policies_trigactsettings set Action_Id = rec.Id from wp_policies_recipe rec inner join wp_policies_trigactsettings trig  on rec.Action_Id = trig.Id where trig.Action_Id is null and rec.Action_Id is not null;";
                daoTransaction.Session.CreateSQLQuery(sqlUpdateActionId).ExecuteUpdate();
            }

            // Récupération depuis les notifications
            if (recipes.All(AllowUpdateRecipeInfo))
            {    
                foreach (RecipePoco recipe in recipes.Where(AllowUpdateRecipeInfo))
                {
                    // Looks up the notification data for this recipe and overwrites both run
                    // fields with it.
                    PolicyInfo policyInfo = daoNotification.GetPolicyInfo(recipe.Id);

                    recipe.LastRunningDate = policyInfo.LastRunningDate;
                    recipe.TotalRunCount = policyInfo.TotalRunCount;

                    daoRecipe.Update(recipe);
                }
            }

            // Translate settings to continue displaying the built in policies after migration
            foreach (RecipePoco recipe in recipes.Where(x => x.ActionSetting != null && x.ActionSetting.TemplateId == 0 && x.ActionSetting.Settings is ITemplateActionSettings))
            {
                // Example: an action with TemplateId 0 whose settings object reports TemplateId 3
                // is stored with 3.
                recipe.ActionSetting.TemplateId = ((ITemplateActionSettings)recipe.ActionSetting.Settings).TemplateId;
                daoRecipe.Update(recipe);
            }

            //Update Settings
            foreach (RecipePoco recipe in recipes.Where(x => (x.TriggerSetting != null && x.TriggerSetting.Settings is IUpdatableTrigger) || (x.ActionSetting != null && x.ActionSetting.Settings is IUpdatableAction)))
            {
                // The loop covers recipes whose trigger or action settings can be updated.
                // Update() on each returns the replacement settings object, which is cast to
                // ISettings.
                bool needUpdate = false;
                bool needAlert = false;
                bool needNotification = false;

                IUpdatableTrigger newTrigger = recipe.TriggerSetting?.Settings as IUpdatableTrigger;
                if (newTrigger != null)
                {
                    recipe.TriggerSetting.Settings = (ISettings)newTrigger.Update();
                    // needAlert is set when the replacement trigger is an IncidentTrigger.
                    needAlert = recipe.TriggerSetting.Settings is IncidentTrigger;
                    needUpdate = true;
                }

                IUpdatableAction action = recipe.ActionSetting?.Settings as IUpdatableAction;
                if (action != null)
                {
                    recipe.ActionSetting.Settings = (ISettings)action.Update();
                    // needNotification is set when the replacement action is a
                    // SendNotificationAction with NotificationType AGENT.
                    needNotification = recipe.ActionSetting.Settings is SendNotificationAction && ((SendNotificationAction) recipe.ActionSetting.Settings).NotificationType == NotificationType.AGENT;
                    needUpdate = true;
                }

                // Both flags come from this pass only. A recipe is hidden when its trigger became
                // an IncidentTrigger and its action became an AGENT notification here.
                if (needAlert && needNotification)
                {
                    recipe.Hidden = true;
                }

                if (needUpdate)
                {
                    daoRecipe.Update(recipe);
                }
            }
        }

        private static void UpdateUnlistmentTasksNotHidden(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            // The context wraps the same factory and transaction and is disposed when the loop
            // ends.
            using(DaoContext daoContext = DaoContext.Create(daoFactory, daoTransaction))
            {
                DaoTask daoTask = daoContext.Create<DaoTask>();
                // Every unlistment task that is not hidden is marked hidden and saved one at a
                // time.
                foreach(var task in daoTask.GetAllUnlistmentTaskNotHidden())
                {
                    task.Hidden = true;
                    daoTask.Save(task);
                }
            }
        }

        /// <summary>
        /// Converts each old system notification into a NotificationPoco, saves the new one, then
        /// deletes the old one.
        /// </summary>
        private static void UpdateNotifications(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            DaoNotification daoNotification = daoFactory.CreateDaoNotification(daoTransaction);
            DaoNotificationSystem daoNotificationSystem = daoFactory.CreateDaoNotificationSystem(daoTransaction);

            foreach (NotificationSystemPoco notificationSystemPoco in daoNotificationSystem.GetAll())
            {
                // When Update() gives something other than a NotificationPoco, the cast yields
                // null and the old row is kept. It is tried again on the next run.
                NotificationPoco notificationPoco = notificationSystemPoco.Update() as NotificationPoco;
                if (notificationPoco != null)
                {
                    // The new notification is saved before the old one is deleted, within the same
                    // transaction.
                    daoNotification.Save(notificationPoco);
                    daoNotificationSystem.Delete(notificationSystemPoco);
                }
            }
        }

        /// <summary>
        /// Replaces each application profile with the result of its Update(), saved through the
        /// same DAO.
        /// </summary>
        private static void UpdateApplicationProfiles(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            DaoApplicationProfile daoAppProfiles = daoFactory.CreateDaoApplicationProfile(daoTransaction);

            foreach (ApplicationProfilPoco profile in daoAppProfiles.GetAll())
            {
                // A null or non-profile result leaves that profile as it is.
                ApplicationProfilPoco appProfile = profile.Update() as ApplicationProfilPoco;
                if (appProfile != null)
                {
                    daoAppProfiles.Update(appProfile);
                }
            }
        }

        /// <summary>
        /// Attached to the AppDomain only around the migration loop in UpdateReportingQuery.
        /// </summary>
        private static System.Reflection.Assembly ReportingQueryAssemblyResolver(object sender, ResolveEventArgs eventArgs)
        {
            // Assembly location used in old Reporting Query
            System.Reflection.Assembly assemblyName = null;
            // Sends every load request for a name containing Miletia.ReportingEngine to the
            // assembly that holds the current ReportingQuery. Returning null lets other resolvers
            // try.
            if (eventArgs.Name.Contains("Miletia.ReportingEngine"))
            {
                assemblyName = typeof(ReportingQuery).Assembly;
            }
            return assemblyName;
        }

        /// <summary>
        /// The first GetAll is a probe. If every stored report deserializes, the catch never runs
        /// and nothing changes.
        /// </summary>
        private static void UpdateReportingQuery(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            DaoReporting daoReporting = daoFactory.CreateDaoReporting(daoTransaction);
            try
            {
                daoReporting.GetAll();
            }
            catch (SerializationException)
            {
                // Stored reports that name the old assembly are sent to the one holding
                // ReportingQuery, so the second GetAll can load them.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ReportingQueryAssemblyResolver);
                foreach (ReportingPoco reporting in daoReporting.GetAll())
                {
                    // Each report is rebuilt by Update(), saved as a new row, then its old row is
                    // deleted.
                    ReportingPoco newReporting = reporting.Update() as ReportingPoco;
                    daoReporting.Save(newReporting);
                    daoReporting.Delete(reporting);
                }
                // A new delegate for the same static method is equal to the one added, so -=
                // removes the handler.
                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(ReportingQueryAssemblyResolver);
            }
        }

        /// <summary>
        /// The whole reset is done by DaoAgent on the shared transaction.
        /// </summary>
        private static void ResetBlockedLicenses(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            using (DaoContext daoContext = DaoContext.Create(daoFactory, daoTransaction))
            {
                DaoAgent daoAgent = daoContext.Create<DaoAgent>();
                daoAgent.ResetBlockedLicenses();
            }
        }


        /// <summary>
        /// Normalizes the cron expressions and repairs unknown time zones for every scheduling
        /// configuration. Each configuration is saved at the end, changed or not.
        /// </summary>
        private static void UpdateScheduledConfiguration(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            DaoSchedulingConfiguration daoSchedulingConfiguration = daoFactory.CreateDaoSchedulingConfiguration(daoTransaction);

            foreach (SchedulingConfiguration schedulingConfiguration in daoSchedulingConfiguration.GetAll())
            {
                SchedulingCronConfiguration schedulingCronConfiguration = schedulingConfiguration as SchedulingCronConfiguration;
                if (schedulingCronConfiguration != null)
                {
                    string cronExpression;
                    // IsValidExpression also outputs the expression to store, so a valid
                    // expression is replaced by that output rather than kept verbatim.
                    if (!CronConfiguration.IsValidExpression(schedulingCronConfiguration.CronExpression, out cronExpression))
                    {
                        // cron expression is invalid we must disable it at the left it way. To do it, we put a cron expression in 2020
                        cronExpression = "0 0 0 1 1 ? 2020";
                    }
                    // The value from the branch above is written back either way.
                    schedulingCronConfiguration.CronExpression = cronExpression;
                }

                // Fix timezone to have them day precision
                if (!string.IsNullOrWhiteSpace(schedulingConfiguration.Timezone) && !TimeZoneInfoUtils.Exists(schedulingConfiguration.Timezone))
                {
                    // The old value is kept for the error message, because the next lines
                    // overwrite the property.
                    string oldTimezone = schedulingConfiguration.Timezone;
                    _logger.Warn("The timezone " + schedulingConfiguration.Timezone + " does not exist. Trying to fix it...");
                    // A time zone that can't be resolved becomes null and is saved as null below.
                    // A blank time zone never enters this branch.
                    schedulingConfiguration.Timezone = GetTimezoneToUse(schedulingConfiguration.Timezone);
                    if (schedulingConfiguration.Timezone == null)
                    {
                        _logger.Error("The timezone " + oldTimezone + " could not be fixed.");
                    }
                    else
                    {
                        _logger.Info("The timezone has been fixed to " + schedulingConfiguration.Timezone + ".");
                    }
                }

                // Saved on the shared transaction even when neither the cron expression nor the
                // time zone changed.
                daoSchedulingConfiguration.Update(schedulingConfiguration);
            }
        }

        /// <summary>
        /// Reads the stored value as a serialized TimeZoneInfo. Its Id is returned as it is, unless
        /// the Id holds CUSTOM_TZ-, in which case the text after that prefix is looked up as a
        /// city.
        /// </summary>
        private static string GetTimezoneToUse(string timezone)
        {
            try
            {
                // FromSerializedString throws on text that is not a serialized time zone. The
                // catch below turns that into null.
                TimeZoneInfo oldTimezone = TimeZoneInfo.FromSerializedString(timezone);

                // Example: Id "CUSTOM_TZ-Paris" gives city "Paris". The pattern is not anchored,
                // and .* takes the rest of the Id.
                var match = Utils.MatchRegex(oldTimezone.Id, @"CUSTOM_TZ-(?<city>.*)", System.Text.RegularExpressions.RegexOptions.None);
                if (match != null && match.Success)
                {
                    string city = match.Groups["city"].Value;
                    // Example: Id "CUSTOM_TZ-" gives an empty city, so the method returns null
                    // without looking anything up.
                    return string.IsNullOrWhiteSpace(city) ? null : TimeZoneInfoUtils.FindTimezoneIdFromCity(city);
                }

                return oldTimezone.Id;
            }
            catch (Exception)
            {
                // Any failure, in parsing or in the city lookup, gives null, which the caller logs
                // as a time zone that could not be fixed.
                return null;
            }
        }


        #endregion
    }
}
