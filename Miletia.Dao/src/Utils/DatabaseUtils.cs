/*
 * Reads database server metadata, data and log file sizes, and per-table sizes through raw SQL on
 * an NHibernate session. Each reader picks MySQL or SQL Server query text from
 * DialectExtensions.IsMySqlDialect. Results are mapped onto DatabaseServer, DatabaseFile or
 * DatabaseTable by AliasToBean, so every column alias must match a property name on the target
 * type. The three readers throw only when the transaction is null; any query failure is logged and
 * the reader returns null. PopulateMetricsReport calls GetServerInfo and then GetDatabaseFilesInfo
 * to fill a MetricsReport's version and size strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Dao.Dialect;
using Miletia.Dao.Utils.Models;
using NHibernate;
using NHibernate.Transform;
using NHibernate.Type;

namespace Miletia.Dao.Utils
{
    /// <summary>
    /// Util methods related to DB tasks
    /// </summary>
    public static class DatabaseUtils
    {
        public const int UNIQUE_LENGTH = 512; //Used on Xml fields

        /// <summary>
        /// SQL fragment that maps IsOnline and MqttConnected to 0, 1 or 2, with COALESCE treating
        /// NULL as 0. For example, IsOnline = 1 with MqttConnected = NULL gives 1, both set to 1
        /// gives 2, and IsOnline = 0 gives 0 whatever MqttConnected holds.
        /// </summary>
        public const string LastPulseAgentConnectionStateMapping = "(CASE WHEN COALESCE(IsOnline, 0) = 0 THEN 0 WHEN COALESCE(MqttConnected, 0) = 0 THEN 1 ELSE 2 END)";

        /// <summary>
        /// Gets the information database tables.
        /// </summary>
        /// <param name="daoTransaction">The dao transaction.</param>
        /// <param name="logger">The logger or null to retrieve a new one.</param>
        /// <returns>The database information or null if the quey didn't succeed.</returns>
        /// <exception cref="System.ArgumentNullException">daoTransaction</exception>
        public static DatabaseServer GetServerInfo(DaoTransaction daoTransaction, ILogger logger = null)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }
            if (logger == null)
            {
                logger = Logger.GetLogger(typeof(DatabaseUtils));
            }

            DatabaseServer retVal = null;
            // From here on, any failure, including SQL the server rejects, is logged and leaves
            // retVal null. Callers must therefore check for a null result instead of catching an
            // exception.
            try
            {
                ISQLQuery query;
                if (DialectExtensions.IsMySqlDialect)
                {
                    // MySQL has no SERVERPROPERTY, so only version and edition are read, and
                    // ProductLevel and EngineEdition stay at their defaults. VERSION() rather
                    // than @@innodb_version, which MariaDB no longer has.
                    string queryStr = @"SELECT VERSION() AS ProductVersion, @@version_comment as Edition;";
                                         
                    query = daoTransaction.Session.CreateSQLQuery(queryStr)
                                    .AddScalar("ProductVersion", NHibernateUtil.String)
                                    .AddScalar("Edition", NHibernateUtil.String);
                }
                else
                {
                    // SERVERPROPERTY returns sql_variant, and each AddScalar fixes the type that
                    // AliasToBean writes. These four aliases and types must match DatabaseServer's
                    // properties, with EngineEdition read as an Int32.
                    string queryStr = @"SELECT 
SERVERPROPERTY('ProductVersion') AS ProductVersion, 
SERVERPROPERTY('ProductLevel') AS ProductLevel, 
SERVERPROPERTY('Edition') AS Edition, 
SERVERPROPERTY('EngineEdition') AS EngineEdition;";
                    query = daoTransaction.Session.CreateSQLQuery(queryStr)
                                    .AddScalar("ProductVersion", NHibernateUtil.String)
                                    .AddScalar("ProductLevel", NHibernateUtil.String)
                                    .AddScalar("Edition", NHibernateUtil.String)
                                    .AddScalar("EngineEdition", NHibernateUtil.Int32);
                }
                // UniqueResult expects a single row. IsMySQL is assigned afterwards because
                // neither query returns it as a column.
                retVal = query.SetResultTransformer(Transformers.AliasToBean<DatabaseServer>())
                              .UniqueResult<DatabaseServer>();
                retVal.IsMySQL = DialectExtensions.IsMySqlDialect;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return retVal;
        }

        /// <summary>
        /// Gets the database files information.
        /// </summary>
        /// <param name="daoTransaction">The dao transaction.</param>
        /// <param name="logger">The logger or null to retrieve a new one.</param>
        /// <returns>The database information or null if the quey didn't succeed.</returns>
        /// <exception cref="System.ArgumentNullException">daoTransaction</exception>
        public static IList<DatabaseFile> GetDatabaseFilesInfo(DaoTransaction daoTransaction, ILogger logger = null)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }
            if (logger == null)
            {
                logger = Logger.GetLogger(typeof(DatabaseUtils));
            }

            IList<DatabaseFile> retVal = null;
            try
            {
                string queryStr;
                if (DialectExtensions.IsMySqlDialect)
                {
                    // MySQL has no per-file view, so one row is built for the current schema by
                    // summing data and index bytes of its base tables and dividing by 1024 to get
                    // kilobytes. For example, 3,145,728 bytes gives 3072. FullName, Type,
                    // SpaceUsed and FreeSpace are not selected and keep their defaults.
                    queryStr = @"SELECT `TABLE_SCHEMA` AS Name, CAST(Round(Sum(`DATA_LENGTH` + `INDEX_LENGTH`) / 1024) AS SIGNED) AS Size FROM information_schema.tables WHERE `TABLE_SCHEMA` = DATABASE() AND `TABLE_TYPE` = 'BASE TABLE' GROUP BY `TABLE_SCHEMA`";
                }
                else
                {
                    // sys.database_files and FILEPROPERTY 'SpaceUsed' both count 8 KB pages, so
                    // multiplying by 8 gives kilobytes, the same unit as the MySQL branch. For
                    // example, 1280 pages is 10240 KB. FreeSpace is allocated pages minus used
                    // pages.
                    queryStr = @"SELECT name AS Name, physical_name AS FullName, type AS Type, size * 8 AS Size, fileproperty(name, 'SpaceUsed') * 8 AS SpaceUsed, (size - fileproperty(name, 'SpaceUsed')) * 8 AS FreeSpace FROM sys.database_files";
                }

                retVal = daoTransaction.Session.CreateSQLQuery(queryStr)
                                  .SetResultTransformer(Transformers.AliasToBean(typeof(DatabaseFile)))
                                  .List<DatabaseFile>();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return retVal;
        }

        /// <summary>
        /// Gets the information database tables.
        /// </summary>
        /// <param name="daoTransaction">The dao transaction.</param>
        /// <param name="logger">The logger or null to retrieve a new one.</param>
        /// <returns>The database information or null if the quey didn't succeed.</returns>
        /// <exception cref="System.ArgumentNullException">daoTransaction</exception>
        public static IList<DatabaseTable> GetDatabaseTablesInfo(DaoTransaction daoTransaction, ILogger logger = null)
        {
            if (daoTransaction == null)
            {
                throw new ArgumentNullException("daoTransaction");
            }
            if (logger == null)
            {
                logger = Logger.GetLogger(typeof(DatabaseUtils));
            }

            IList<DatabaseTable> retVal = null;
            try
            {
                string queryStr;
                if (DialectExtensions.IsMySqlDialect)
                {
                    // table_rows comes from information_schema and is only an estimate for InnoDB
                    // tables. Only base tables of the current schema are listed. UsedSpace and
                    // UnusedSpace are not selected and keep their defaults.
                    queryStr = @"
SELECT
    table_name AS Name,
    CAST(table_rows AS SIGNED) AS RowsCount,
    CAST(ROUND((`DATA_LENGTH` + `INDEX_LENGTH`) / 1024) AS SIGNED) AS TotalSpace
FROM information_schema.tables
WHERE table_type = 'BASE TABLE'
AND `TABLE_SCHEMA` = DATABASE()
ORDER BY table_Name";
                }
                else
                {
                    // Each table is joined through its indexes and partitions to their allocation
                    // units, and the page counts are multiplied by 8 to get kilobytes. Grouping by
                    // name and p.Rows merges the pages of every index and partition that reports
                    // the same row count. A partitioned table, or an index whose row count
                    // differs, yields more than one row with the same Name.
                    queryStr = @"
SELECT
    t.Name AS Name,
    p.Rows AS RowsCount,
    SUM(a.total_pages) * 8 AS TotalSpace,
    SUM(a.used_pages) * 8 AS UsedSpace,
    (SUM(a.total_pages) - SUM(a.used_pages)) * 8 AS UnusedSpace
FROM sys.tables t
INNER JOIN sys.indexes i ON t.object_id = i.object_id
INNER JOIN sys.partitions p ON i.object_id = p.object_id AND i.index_id = p.index_id
INNER JOIN sys.allocation_units a ON p.partition_id = a.container_id
GROUP BY t.Name, p.Rows
ORDER BY t.Name;";
                }
                
                retVal = daoTransaction.Session.CreateSQLQuery(queryStr)
                                  .SetResultTransformer(Transformers.AliasToBean(typeof(DatabaseTable)))
                                  .List<DatabaseTable>();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return retVal;
        }

        /// <summary>
        /// Populates the metrics report with database information (version and database files)
        /// </summary>
        /// <param name="daoTransaction">The DAO transaction.</param>
        /// <param name="report">The report.</param>
        /// <param name="logger">The logger.</param>
        public static void PopulateMetricsReport(DaoTransaction daoTransaction, MetricsReport report, ILogger logger)
        {
            // An exception from any step lands in the catch, for example a null server info or a
            // ProductVersion that Version.Parse rejects. Report fields after the failing step then
            // stay unset.
            try
            {
                //Database version
                var server = DatabaseUtils.GetServerInfo(daoTransaction);
                if (server.IsMySQL)
                {
                    report.DatabaseVersion = "MySQL " + server.ProductVersion + " - " + server.Edition;
                }
                else
                {
                    // On SQL Server, the major version and EngineEdition select localized labels.
                    // For example, ProductVersion "15.0.2000.5" gives Major 15 and the key
                    // Database_Information_ServerVersion_15, and EngineEdition 3 gives
                    // Database_Information_ServerEdition_3.
                    var serverVersion = Version.Parse(server.ProductVersion);
                    var serverVersionStr = Localization.Instance["Database_Information_ServerVersion_" + serverVersion.Major.ToString()];
                    var serverEditionStr = Localization.Instance["Database_Information_ServerEdition_" + server.EngineEdition];

                    report.DatabaseVersion = serverVersionStr + " " + serverEditionStr + " - " + server.Edition;
                }

                //Database rows and logs size
                var dbFiles = DatabaseUtils.GetDatabaseFilesInfo(daoTransaction) ?? new List<DatabaseFile>();
                // Files are split by Type and their Size values summed before formatting. A null
                // list from a failed query has already become an empty list, so in that case both
                // sums are 0.
                report.DatabaseRowsSize = Miletia.Common.Utils.Utils.FormatSize(dbFiles.Where(x => x.Type == FileType.Rows).Sum(x => x.Size));
                report.DatabaseLogsSize = Miletia.Common.Utils.Utils.FormatSize(dbFiles.Where(x => x.Type == FileType.Logs).Sum(x => x.Size));
            }
            catch (Exception ex)
            {
                logger.Error("Error populating metrics report with database information", ex);
            }
        }
    }
}
