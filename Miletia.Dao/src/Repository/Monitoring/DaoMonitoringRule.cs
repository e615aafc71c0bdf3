using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Transform;
using Miletia.Common.Monitoring;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Repository.Monitoring
{
    /// <summary>
    ///     DAO for accessing wp_monitoring_rule table in the database.
    /// </summary>
    public class DaoMonitoringRule: DaoBase<MonitoringRulePoco, int>
    {
        /// <summary>
        ///     Initializes a new instance of the DaoMonitoringRule class.
        /// </summary>
        /// <param name="transaction">
        ///     An already create !!!<see cref="DaoTransaction" />
        ///     on which the DAO can work.
        /// </param>
        /// <param name="logger">logger to use for all logging purpose.</param>
        public DaoMonitoringRule(DaoTransaction transaction, Miletia.Common.Logging.ILogger logger)
            : base(transaction, logger)
        { }

        /// <summary>
        ///     Initializes a new instance of the DaoMonitoringRule class.
        /// </summary>
        /// <param name="transaction">
        ///     An already create !!!<see cref="DaoTransaction" />
        ///     on which the DAO can work.
        /// </param>
        public DaoMonitoringRule(DaoTransaction transaction)
            : base(transaction, null)
        { }

        /// <summary>
        ///     Return MonitoringRule poco based on guid.
        /// </summary>
        /// <param name="guid">MonitoringRule guid.</param>
        /// <returns>Monitoring poco.</returns>
        public virtual MonitoringRulePoco Get(Guid guid)
        {
            // SingleOrDefault returns null when no rule has this guid and throws if more than one
            // row matches, so the guid is relied on to be unique.
            return
                this.session.QueryOver<MonitoringRulePoco>()
                    .Where(t => t.Guid == guid)
                    .SingleOrDefault();
        }

        /// <summary>
        ///     Gets a list of monitoring rules with the given guids and the filter criteria specified.
        /// </summary>
        /// <param name="guids">Monitoring rule guids.</param>
        /// <param name="filter">filter criteria.</param>
        /// <returns>A list of monitoring rules.</returns>
        public virtual IList<MonitoringRulePoco> GetAll(Guid[] guids, Expression<Func<MonitoringRulePoco, bool>> filter = null)
        {
            // Stays null if the query throws, so callers must tell a null result (failure, already
            // logged) apart from an empty list (no match).
            IList<MonitoringRulePoco> lstMonitoringRule = null;
            try
            {
                var monitoringRuleQuery = this.session.QueryOver<MonitoringRulePoco>();

                // A null or empty guid array adds no restriction, which means every rule passing
                // the filter is returned rather than none.
                if (guids != null && guids.Length > 0)
                {
                    monitoringRuleQuery.WhereIn(x => x.Guid, guids);
                }

                if (filter != null)
                {
                    // The filter expression is translated to SQL by NHibernate, so it may only use
                    // members and operations the mapping can express.
                    monitoringRuleQuery.Where(filter);
                }

                lstMonitoringRule = monitoringRuleQuery.List();
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed; the method then returns null.
                Miletia.Common.Logging.Logger.GetLogger(this, null).Error(ex);
            }

            return lstMonitoringRule;
        }


        /// <summary>
        ///     Return the name of the monitoring rule based on its id
        /// </summary>
        /// <param name="id">monitoring rule id.</param>
        /// <returns>name of the monitoring rule, or an empty string if not found.</returns>
        public string GetNameFromId(int id)
        {
            // SingleOrDefault returns null for an unknown id, which is mapped to an empty string
            // below rather than an exception.
            var requestPoco = this.session.QueryOver<MonitoringRulePoco>()
                .Where(x => x.Id == id).SingleOrDefault();
            if (requestPoco == null)
            {
                return string.Empty;
            }
            else
            {
                return requestPoco.Name;
            }
        }


        /// <summary>
        ///     Gets a list of monitoringRule requests with  not removed.
        /// </summary>
        /// <returns>Return a list of monitoring rules.</returns>
        public IList<MonitoringRulePoco> GetAllNotRemoved(RequestLimit limit, out int count, string sidx = null, string sord = null, JsonFilter filters = null)
        {
            var filterPoco = this.session.QueryOver<MonitoringRulePoco>()
                .WhereNot(x => x.Removed);

            // FinalizeQuery applies the grid filters, sorting and paging, and fills count for the
            // pager.
            return this.FinalizeQuery(filterPoco, filters, out count, limit, sidx, sord);
        }

        /// <summary>
        ///     Gets a list of monitoringRule requests with  not removed and not perfomance.
        /// </summary>
        /// <returns>Return a list of monitoring rules.</returns>
        public IList<MonitoringRulePoco> GetAllNotRemovedAndNotPerf(RequestLimit limit, out int count, string sidx = null, string sord = null, JsonFilter filters = null)
        {
            // Performance rules (TypeAlert 1) are left out; every other alert type is kept, not
            // only 0.
            var filterPoco = this.session.QueryOver<MonitoringRulePoco>()    //TypeAlert = 0 is a normal monitoring rules, 1 is a performance rule
                .WhereNot(x => x.Removed)
                .And(x => (int)x.TypeAlert != (int)MonitorRuleTypeAlert.Performance);

            return this.FinalizeQuery(filterPoco, filters, out count, limit, sidx, sord);
        }

        /// <summary>
        /// Same selection as the paged overload, with no filtering, sorting or paging.
        /// </summary>
        public IList<MonitoringRulePoco> GetAllNotRemovedAndNotPerf()
        {
            return
                this.session.QueryOver<MonitoringRulePoco>()
                    .WhereNot(t => t.Removed)
                    .And(x => (int)x.TypeAlert != (int)MonitorRuleTypeAlert.Performance)
                    .List();
        }

                /// <summary>
        ///     Return the list of monitoring rules for a template
        /// </summary>
        /// <param name="template">template poco.</param>
        /// <returns>list of monitoring rules.</returns>
        public IList<MonitoringRulePoco> GetAllFromTemplate(TemplatePoco template)
        {
            // Rules flagged Removed are skipped even when they still reference the template.
            return
                this.session.QueryOver<MonitoringRulePoco>()
                    .Where(x => x.Template == template)
                    .WhereNot(x => x.Removed)
                    .List();
        }

        /// <summary>
        ///     Return the list of monitroing rules from given condition trigger
        /// </summary>
        /// <param name="conditionTriggerId">condition trigger id</param>
        /// <returns>list of monitoring rules ids and names</returns>
        public IList<JsonMonitoringRuleNameAndId> GetAllFromConditonTrigger(int conditionTriggerId)
        {
            // The id is an int, so concatenating it cannot inject SQL text. Column names must
            // match the JsonMonitoringRuleNameAndId property names exactly, because AliasToBean
            // maps by alias name.
            var sql = "SELECT Name,Id,TypeAlert  from wp_monitoring_rule where Id in " +
                        "(select monitoring_rule_Id from wp_monitoring_condition_trigger where Id = " + conditionTriggerId + ");";
            return this.session.CreateSQLQuery(sql).SetResultTransformer(Transformers.AliasToBean<JsonMonitoringRuleNameAndId>()).List<JsonMonitoringRuleNameAndId>();
        }

            /// <summary>
        ///     Return the list of monitoring perf rules for the given agent
        /// </summary>
        /// <param name="agent">agent poco.</param>
        /// <returns>list of monitoring rules.</returns>
        public IList<MonitoringRulePoco> GetAllPerfRuleFromAgent(AgentPoco agent)
        {
            MonitoringRuleAssignedPoco monitoringRuleAssigned = null;
            MonitoringRulePoco monitoringRule = null;

            // The query starts from the assignment table, so a rule appears once per matching
            // assignment to this agent. The join alias lets the filter read TypeAlert from the
            // rule itself. Removed flags are not checked here, unlike the normal-rule lookup.
            return
                this.session.QueryOver<MonitoringRuleAssignedPoco>(() => monitoringRuleAssigned)
                .JoinAlias(x => x.MonitoringRule, ()=>monitoringRule)
                .Select(x => x.MonitoringRule)
                .Where(x => x.Agent == agent)
                .Where(x => (int)monitoringRule.TypeAlert == (int)MonitorRuleTypeAlert.Performance)
                    .List<MonitoringRulePoco>();
        }

            /// <summary>
        ///     Return the list of monitoring rules for the given agent
        /// </summary>
        /// <param name="agent">agent poco.</param>
        /// <returns>list of monitoring rules.</returns>
        public IList<MonitoringRulePoco> GetAllNormalRuleFromAgent(AgentPoco agent)
        {
            MonitoringRuleAssignedPoco monitoringRuleAssigned = null;
            MonitoringRulePoco monitoringRule = null;

            // Both the assignment and the rule must be unremoved, and only TypeAlert 0 is
            // accepted, so types such as 4 are excluded here.
            return
                this.session.QueryOver<MonitoringRuleAssignedPoco>(() => monitoringRuleAssigned)
                .JoinAlias(x => x.MonitoringRule, ()=>monitoringRule)
                .Select(x => x.MonitoringRule)
                .Where(x => x.Agent == agent && !x.Removed)
                .And(x => (int)monitoringRule.TypeAlert == 0 && !monitoringRule.Removed)
                    .List<MonitoringRulePoco>();
        }

        /// <summary>
        ///     Return a list of all non removed, non performance monitoring rules.
        /// </summary>
        /// <returns>
        ///     A list of monitoring rules objects.
        /// </returns>
        public IList<MonitoringRulePoco> GetAllForView()
        {
            // Returns the same rows as the unpaged GetAllNotRemovedAndNotPerf.
            return
                this.session.QueryOver<MonitoringRulePoco>()
                .WhereNot(x=>x.Removed)
                .And(x => (int)x.TypeAlert != (int)MonitorRuleTypeAlert.Performance)
                .List();
        }

        /// <summary>
        ///     Return a list of old performance rules to delete
        /// </summary>
        /// <returns>
        ///     A list of MonitoringRuleAssignedPoco rules objects.
        /// </returns>
        public IList<MonitoringRuleAssignedPoco> GetAllOldPerfRule(int expiryTimeInMin)
        {
            MonitoringRuleAssignedPoco monitoringRuleAssigned = null;
            MonitoringRulePoco monitoringRule = null;

            // Returns assignments, not rules, so the caller can remove each agent link. The cutoff
            // is computed in UTC; for example, an expiry of 60 selects rules started more than an
            // hour before now. This assumes DateStart is stored in UTC.
            return
                this.session.QueryOver<MonitoringRuleAssignedPoco>(() => monitoringRuleAssigned)
                .JoinAlias(x => x.MonitoringRule, () => monitoringRule)
                .Where(x => monitoringRule.DateStart < DateTime.UtcNow.AddMinutes(-expiryTimeInMin))
                .Where(x => !monitoringRule.Removed)
                .Where(x => (int)monitoringRule.TypeAlert == (int)MonitorRuleTypeAlert.Performance)
                .List();
        }

        /// <summary>
        ///     Gets a list of MonitoringRule Poco which are older than the time specified.
        /// </summary>
        /// <param name="fromDays">Monitoring Rules with start date before today's date minus the days-specified will be fetched.</param>
        /// <returns>List of monitoring rules.</returns>
        public IList<MonitoringRulePoco> GetMonitoringRulesOlderThan(TimeSpan fromDays)
        {
            IList<MonitoringRulePoco> monitoringRules = null;

            try
            {
                // Only types 0, 4 and 1 are selected; any other TypeAlert never ages out through
                // this method. Removed rules are included.
                monitoringRules =
                    this.session.QueryOver<MonitoringRulePoco>()
                        .Where(x => (int)x.TypeAlert == 0   // Normal Monitoring Rules
                            || (int)x.TypeAlert == 4   // Email Access Monitoring Rules
                            || (int)x.TypeAlert == (int)MonitorRuleTypeAlert.Performance)   // Performance Monitoring Rules
                        .And(x => x.DateStart < DateTime.Today.Subtract(fromDays)).List();
            }
            catch (Exception ex)
            {
                // The error is logged and null is returned instead of throwing.
                Miletia.Common.Logging.Logger.GetLogger(this, null).Error("Error during retrieving monitoring rules !", ex);
            }

            return monitoringRules;
        }

            /// <summary>
        ///     Gets a list of Monitoring Rule Poco depending on the criteria which are older than the time specified.
        /// </summary>
        /// <param name="criteria">The search criteria.</param>
        /// <param name="fromDays">Monitoring rules with start date before today's date minus the days-specified will be fetched.</param>
        /// <returns>List of monitoring rules.</returns>
        public IList<MonitoringRulePoco> GetMonitoringRulesOlderThan(TimeSpan fromDays, Expression<Func<MonitoringRulePoco, bool>> criteria)
        {
            IList<MonitoringRulePoco> monitoringRules = null;

            try
            {
                // Same type and age rules as the overload above, further narrowed by the caller's
                // criteria, which must be translatable by NHibernate.
                monitoringRules =
                    this.session.QueryOver<MonitoringRulePoco>()
                        .Where(x => (int)x.TypeAlert == 0   // Normal Monitoring Rules
                            || (int)x.TypeAlert == 4   // Email Access Monitoring Rules
                            || (int)x.TypeAlert == (int)MonitorRuleTypeAlert.Performance)    // Performance Monitoring Rules
                        .And(criteria)
                        .And(x => x.DateStart < DateTime.Today.Subtract(fromDays)).List();
            }
            catch (Exception ex)
            {
                this.logger.Error("Error during retrieving monitoring rules !", ex);
            }

            return monitoringRules;
        }

            /// <summary>
        ///     Gets a list of performance monitoring rule whether enabled or not.
        /// </summary>
        public IList<MonitoringRulePoco> GetPerformanceRules()
        {
            IList<MonitoringRulePoco> monitoringRules = null;

            try
            {
                // Removed performance rules are included, as are enabled and disabled ones.
                monitoringRules = this.session.QueryOver<MonitoringRulePoco>()
                    .Where(x => (int)x.TypeAlert == (int)MonitorRuleTypeAlert.Performance).List();
            }
            catch (Exception ex)
            {
                this.logger.Error("Error during retrieving performance rules !", ex);
            }

            return monitoringRules;
        }


            /// <summary>
        /// Delete monitoring rule 
        /// </summary>
        /// <param name="monitoringRuleId">id of the monitoring rule to delete.</param>
        /// <param name="groupsGrantedDeleted">number of deleted group grants.</param>
        /// <param name="rulesDeleted">number of deleted monitoring rules.</param>
        public void DeleteMonitoringRule( int monitoringRuleId, out long groupsGrantedDeleted, out long rulesDeleted)
        {
            // The counters start at zero so a failure reports nothing deleted for the step that
            // failed. A failure in the second delete still leaves the grants count set.
            groupsGrantedDeleted = 0;
            rulesDeleted = 0;

            try
            {
                // Group grants are deleted before the rule so no grant row is left referencing a
                // missing rule. Condition triggers are not touched here;
                // DaoConditionTrigger.DeleteAllForMonitoringRule handles them.
                var sql = @"DELETE FROM wp_rules_groups_granted where monitoring_rule_id = " + monitoringRuleId + ";";
                ISQLQuery query = this.session.CreateSQLQuery(sql);
                // ExecuteUpdate runs immediately in the session's transaction, bypassing
                // NHibernate entity state, so loaded rule objects in this session can go stale.
                groupsGrantedDeleted = query.ExecuteUpdate();
                sql = @"DELETE FROM wp_monitoring_rule WHERE Id = " + monitoringRuleId + ";";
                query = this.session.CreateSQLQuery(sql);
                rulesDeleted = query.ExecuteUpdate();

            }
            catch (Exception ex)
            {
                var msg = string.Format("Error during deleting monitoring rule with id : {0} !", monitoringRuleId);
                // The error is logged and not rethrown, so callers detect failure only through the
                // zero counts.
                this.logger.Error(msg, ex);
            }
        }
    }
}
