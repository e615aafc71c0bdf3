/*
 * Rebuilds the monitoring-rule column cache. Inside one read-only DaoContext it loads each user
 * named in SessionManager.Instance.Users and keeps the rules from GetAllNotRemovedAndNotPerf that
 * ScopeUtils places in that user's scope. It then stores those rules under the user's id.
 * UserDataCache.PopulateData runs it under the cache lock, after clearing the cache.
 */
using System.Linq;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Dao;
using Miletia.Manager.Common;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.WebManager;
using Miletia.Common.Logging;
using Miletia.Common.Manager.MonitoringRule;

namespace Miletia.Common.Manager.UserDataCache
{
    public class MonitoringRuleColumnsCache : UserDataCache<MonitoringRuleDataList, MonitoringRuleColumnData>
    {
        protected override void FetchData()
        {
            MonitoringRuleDataList mnDataList = null;

            using (var context = DaoContext.Create())
            {
                context.Transaction.IsReadOnly = true;

                DaoMonitoringRule daoMnRules = context.Create<DaoMonitoringRule>();

                foreach (var user in context.Create<DaoUser>().GetAllFromUsernames(SessionManager.Instance.Users))
                {
                    // Each user gets a new list, and an empty list is still stored when no rule is
                    // in scope.
                    mnDataList = new MonitoringRuleDataList();

                    var rules = daoMnRules
                        .GetAllNotRemovedAndNotPerf()
                        .Where(x => ScopeUtils.IsMonitoringRuleInUserScope(x.Id, user, daoMnRules));

                    foreach (var rule in rules)
                    {
                        // Description is always the empty string for rules. The name, id, alert
                        // level and enabled flag are taken from the rule.
                        var columnData = new MonitoringRuleColumnData
                        {
                            RuleName = rule.Name,
                            Description = string.Empty,
                            Id = rule.Id
                        };

                        columnData.Level = rule.AlertLevel;
                        columnData.Enabled = rule.Enabled;

                        mnDataList.Add(columnData);
                    }

                    AddData(user.Id, mnDataList);
                }
            }
        }
    }
}
