using System;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Dao.Repository.Monitoring
{
    /// <summary>
    ///     DAO for accessing wp_monitoring_condition_trigger table in the database.
    /// </summary>
    public class DaoConditionTrigger : DaoBase<ConditionTriggerPoco, int>
    {
        /// <summary>
        /// Initializes a new instance of the DaoConditionTrigger class.
        /// </summary>
        /// <param name="transaction">
        ///  An already create !!!<see cref="DaoTransaction"/> on which the DAO can work.
        /// </param>
        /// <param name="logger">logger to use for all logging purpose.</param>
        public DaoConditionTrigger(DaoTransaction transaction, Miletia.Common.Logging.ILogger logger)
            :base(transaction,logger )
        {
        }

        /// <summary>
        /// Initializes a new instance of the DaoConditionTrigger class.
        /// </summary>
        /// <param name="transaction">
        ///  An already create !!!<see cref="DaoTransaction"/> on which the DAO can work.
        /// </param>
        public DaoConditionTrigger(DaoTransaction transaction)
            :base (transaction,null)
        {

        }

        /// <summary>
        /// Return condition trigger poco based on guid.
        /// </summary>
        /// <param name="conditionGuid">condition trigger guid.</param>
        /// <returns>condition trigger poco.</returns>
        public ConditionTriggerPoco Get(Guid conditionGuid)
        {
            // Returns null when no trigger has this guid and throws if the guid is not unique.
            return this.session.QueryOver<ConditionTriggerPoco>()
                       .Where(t => t.Guid == conditionGuid)
                       .SingleOrDefault();
        }

        /// <summary>
        /// Delete all condition triggers for a monitoring rule 
        /// </summary>
        /// <param name="monitoringRuleId">id of the monitoring rule.</param>
        /// <param name="triggersDeleted">number of deleted condition triggers.</param>
        public void DeleteAllForMonitoringRule(int monitoringRuleId, out long triggersDeleted)
        {
            try
            {
                // Removes every trigger of the rule in one statement; the int id keeps the
                // concatenated SQL to digits.
                String sql = @"DELETE FROM wp_monitoring_condition_trigger WHERE monitoring_rule_Id = " + monitoringRuleId + ";";
                var query = this.session.CreateSQLQuery(sql);
                triggersDeleted = query.ExecuteUpdate();

            }
            catch (Exception ex)
            {
                String msg = String.Format("Error during deleting condition triggers for the monitoring rule with id : {0} !", monitoringRuleId);
                this.logger.Error(msg, ex);
                // The out parameter must be assigned on every path, so a failed delete reports
                // zero after logging.
                triggersDeleted = 0;
            }
        }
    }
}
