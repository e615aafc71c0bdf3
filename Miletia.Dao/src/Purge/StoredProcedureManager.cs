/*
 * Installs or refreshes the purge stored procedures inside a transaction supplied by the caller.
 * CreateOrUpdateStoredProcedures walks every StoredProc value and hands each to
 * CreateStoredProcedure. That method picks the MySQL or SQL Server script sequence from
 * DialectExtensions.IsMySqlDialect and runs each script with ExecuteUpdate on the transaction's
 * session, in the order the scripts depend on.
 */
using System;
using Miletia.Dao.Dialect;

namespace Miletia.Dao.Purge
{
    public class StoredProcedureManager
    {
        #region Variables
        private DaoFactory daoFactory = new DaoFactory();
        #endregion

        #region Methods

        /// <summary>
        /// Every script of every procedure runs on this one transaction's Session, one procedure
        /// after another in enum order.
        /// </summary>
        public void CreateOrUpdateStoredProcedures(DaoTransaction transaction)
        {
            foreach (StoredProc elm in Enum.GetValues(typeof(StoredProc)))
            {
                 CreateStoredProcedure(elm, transaction);
            }  
        }

        private void CreateStoredProcedure(StoredProc procedure, DaoTransaction transaction)
        {
            // Any dialect that is not MySQL gets the SQL Server scripts.
            bool isMySQL = DialectExtensions.IsMySqlDialect;
            StoredProc elm = procedure;

            switch (elm)
            {
                case StoredProc.PurgeMonitoring:
                    if (isMySQL)
                    {
                        // For MySQL the monitoring init script runs before the drop and the
                        // create.
                        transaction.Session.CreateSQLQuery(StoredProcedureDeleteMonitoring.PurgeMonitoringMySQLInit).ExecuteUpdate();
                        transaction.Session.CreateSQLQuery(StoredProcedureDeleteMonitoring.PurgeMonitoringMySQLDropProcedure).ExecuteUpdate();
                        transaction.Session.CreateSQLQuery(StoredProcedureDeleteMonitoring.PurgeMonitoringMySQL).ExecuteUpdate();

                    }
                    else
                    {
                        transaction.Session.CreateSQLQuery(StoredProcedureDeleteMonitoring.PurgeMonitoringSqlServerInit).ExecuteUpdate();
                        transaction.Session.CreateSQLQuery(StoredProcedureDeleteMonitoring.PurgeMonitoringSqlServer).ExecuteUpdate();
                    }
                    break;
                case StoredProc.PurgeTask:
                    if (isMySQL)
                    {
                        // MySQL order for tasks: drop the old procedure, rebuild the cascade keys,
                        // then create the procedure.
                        transaction.Session.CreateSQLQuery(StoredProcedureDeleteTasks.PurgeTaskMySqlDropProcedure).ExecuteUpdate();
                        transaction.Session.CreateSQLQuery(StoredProcedureDeleteTasks.PurgeTaskMySqlInit).ExecuteUpdate();
                        transaction.Session.CreateSQLQuery(StoredProcedureDeleteTasks.PurgeTaskMySql).ExecuteUpdate();

                    }
                    else
                    {
                        // SQL Server order: make sure a stub exists, alter it to the full body,
                        // then rebuild the cascade keys.
                        transaction.Session.CreateSQLQuery(StoredProcedureDeleteTasks.PurgeTaskSqlServerInit).ExecuteUpdate();
                        transaction.Session.CreateSQLQuery(StoredProcedureDeleteTasks.PurgeTaskSqlServer).ExecuteUpdate();
                        transaction.Session.CreateSQLQuery(StoredProcedureDeleteTasks.PurgeTaskSqlServerCreateCascade).ExecuteUpdate();
                    }
                    break; 
                // Enum values without a case here install nothing.
                default:
                    break;
            }


        }

        #endregion
    }
}
