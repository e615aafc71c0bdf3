/*
 * Cached per-user row for one monitoring rule (name, description, enabled flag, alert level and
 * id), plus the list type that groups one user's rows.
 */
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Common.Manager.UserDataCache;

namespace Miletia.Common.Manager.MonitoringRule
{
    public class MonitoringRuleColumnData : IUserDataCacheItem
    {
        public const string DataType = "MonitoringRuleDetails";

        public string RuleName { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; }
        public MonitorRuleAlertLevel Level { get; set; }
        public int Id { get; set; }
    }

    public class MonitoringRuleDataList : UserDataCacheList<MonitoringRuleColumnData>
    {

    }
}
