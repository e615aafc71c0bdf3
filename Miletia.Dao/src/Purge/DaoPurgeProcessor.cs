/*
 * Runs the database purge of tasks and of monitoring data through stored procedures. Each public
 * method opens its own transaction and optionally recreates the procedures first. It then turns
 * the requested states into a fixed set of integer parameters and calls the procedure, using the
 * MySQL CALL form or the exec form depending on the dialect. Any failure rolls the transaction
 * back and rethrows, and only after a commit is the purge_running configuration value reset to 0.
 */
using System.Collections.Generic;
using Miletia.Manager.Common.Purge;
using Miletia.Dao.Repository.WebManager;
using Miletia.Dao.Dialect;

namespace Miletia.Dao.Purge
{
    public static class DaoPurgeProcessor
    {
        /// <summary>
        /// Current version of the purge
        /// </summary>
        public static readonly string CurrentVersion = "V2";

        /// <summary>
        /// Create or update the stored procedures used by the purge
        /// </summary>
        private static void UpdateStoredProcedure(DaoTransaction transaction)
        {
            // The purge's own transaction is passed in so that the procedures are in place before
            // the CALL or exec that follows.
            StoredProcedureManager procedureManager = new StoredProcedureManager();
            procedureManager.CreateOrUpdateStoredProcedures(transaction);
        }

        /// <summary>
        /// Launch the purge of the task
        /// </summary>
        public static void PurgeTask (List<PurgetaskState> taskList, System.DateTime taskDate, bool isUpToDate)
        {
            DaoTransaction transaction = new DaoTransaction();
            transaction.OpenSession(false);
            try
            {
                transaction.Begin();
                // When isUpToDate is false the procedures are created or updated before the call;
                // when it is true, the existing definitions are used as they are.
                if (!isUpToDate)
                {
                    UpdateStoredProcedure(transaction);
                }


                // Each parameter stays -1 unless its state is in the list, in which case it takes
                // the fixed value set in the switch below; an empty list sends -1 for all eight.
                int iFinished = -1;
                int iUnpersisted = -1;
                int iFailed = -1;
                int iPartialFailed = -1;
                int iStopped = -1;
                int iObsolete = -1;
                int iHidden = -1;
                int iAck = -1;

                // Duplicates in the list set the same value again, and states not named in the
                // switch change nothing. For example, a list of Completed and Ack gives Finished 4
                // and Ack 1, with the other six left at -1.
                foreach (PurgetaskState state in taskList)
                {
                    switch (state)
                    {
                        case PurgetaskState.Hidden:
                            iHidden = 1;
                            break;
                        case PurgetaskState.Completed:
                            iFinished = 4;
                            break;
                        case PurgetaskState.Unpersisted:
                            iUnpersisted = 6;
                            break;
                        case PurgetaskState.Failed:
                            iFailed = 1;
                            break;
                        case PurgetaskState.PartialFailed:
                            iPartialFailed = 7;
                            break;
                        case PurgetaskState.Stopped:
                            iStopped = 5;
                            break;
                        case PurgetaskState.Obsolete:
                            iObsolete = 8;
                            break;
                        case PurgetaskState.Ack:
                            iAck=1;
                            break;
                    }
                }
                NHibernate.IQuery query = null;
                // Both forms pass the same nine named parameters in the same order; only the call
                // syntax differs.
                if (DialectExtensions.IsMySqlDialect)
                {
                    query = transaction.Session.CreateSQLQuery("CALL DeleteTasks (:Date, :Hidden, :Ack, :Finished, :Unpersisted, :Failed, :PartialFailed , :Stopped , :Obsolete) ");
                }
                else
                {
                    query = transaction.Session.CreateSQLQuery("exec DeleteTasks :Date, :Hidden, :Ack, :Finished, :Unpersisted, :Failed, :PartialFailed , :Stopped , :Obsolete ");
                }
                query.SetDateTime("Date", taskDate);
                query.SetInt32("Hidden", iHidden);
                query.SetInt32("Ack", iAck);
                query.SetInt32("Finished", iFinished);
                query.SetInt32("Unpersisted", iUnpersisted);
                query.SetInt32("Failed", iFailed);
                query.SetInt32("PartialFailed", iPartialFailed);
                query.SetInt32("Stopped", iStopped);
                query.SetInt32("Obsolete", iObsolete);
                // The timeout is in seconds, so the procedure gets up to two hours; UniqueResult
                // only runs it, and its return value is discarded.
                query.SetTimeout(7200).UniqueResult();

                transaction.Commit();
            }
            catch
            {
                // Rollback undoes the purge's work, then the original exception goes on to the
                // caller with its stack intact.
                transaction.Rollback();
                throw;
            }

            // This line is reached only after a commit; when the purge throws, purge_running keeps
            // whatever value it held.
            DaoManagerConfiguration.SetConfig("purge_running", "0");

        }

        /// <summary>
        /// Launch the purge of the incidents
        /// </summary>
        public static void PurgeIncident(List<PurgeIncidentState> incidentStateList, System.DateTime incidentDate, bool isUpToDate)
        {
            DaoTransaction transaction = new DaoTransaction();
            transaction.OpenSession(false);
            try
            {
                transaction.Begin();
                if (!isUpToDate)
                {
                    UpdateStoredProcedure(transaction);
                }

                // As in the task purge, every flag starts at -1, but here Rule is the only flag
                // that several states set.
                int iPerformance = -1;
                int iDeleted = -1;
                int iLow = -1;
                int iMedium = -1;
                int iHigh = -1;
                int iAck = -1;
                int iLiveData = -1;
                int iRule = -1;

                // Low, Medium, High, Deleted and Ack each also set Rule to 0, while Perf and
                // LiveData do not. For example, a list of Low and LiveData sends Low 2, LiveData 2
                // and Rule 0, and -1 for the other five.
                foreach (PurgeIncidentState state in incidentStateList)
                {
                    switch (state)
                    {
                        case PurgeIncidentState.Perf:
                            iPerformance = 1;
                            break;
                        case PurgeIncidentState.Low:
                            iLow = 2;
                            iRule = 0;
                            break;
                        case PurgeIncidentState.Medium:
                            iMedium = 1;
                            iRule = 0;
                            break;
                        case PurgeIncidentState.High:
                            // High is set to 0 rather than a positive number, so a requested High
                            // sends 0 while an absent one sends -1.
                            iHigh = 0;
                            iRule = 0;
                            break;
                        case PurgeIncidentState.Deleted:
                            iDeleted = 1;
                            iRule = 0;
                            break;
                        case PurgeIncidentState.Ack:
                            iAck = 1;
                            iRule = 0;
                            break;
                        case PurgeIncidentState.LiveData:
                            iLiveData = 2;
                            break;

                    }
                }
                NHibernate.IQuery query = null;
                if (DialectExtensions.IsMySqlDialect)
                {
                    query = transaction.Session.CreateSQLQuery("CALL DeleteMonitoring (:Date, :Perf, :Ack, :Low, :Medium, :High, :Deleted , :LiveData , :Rule) ");
                }
                else
                {
                    query = transaction.Session.CreateSQLQuery("exec DeleteMonitoring :Date, :Perf, :Ack, :Low, :Medium, :High, :Deleted , :LiveData , :Rule ");
                }
                query.SetDateTime("Date", incidentDate);
                query.SetInt32("Perf", iPerformance);
                query.SetInt32("Ack", iAck);
                query.SetInt32("Low", iLow);
                query.SetInt32("Medium", iMedium);
                query.SetInt32("High", iHigh);
                query.SetInt32("Deleted", iDeleted);
                query.SetInt32("LiveData", iLiveData);
                query.SetInt32("Rule", iRule);
                // The same two-hour timeout applies, and the result is discarded.
                query.SetTimeout(7200).UniqueResult();

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }

            // As for tasks, the flag is reset only after a successful commit.
            DaoManagerConfiguration.SetConfig("purge_running", "0");

        }
    }


}
