namespace Miletia.Common.AutomaticPolicies
{
    /// <summary>
    /// Condition Automatic Policies - Define each type of Condition 
    /// </summary>    
    public enum ConditionType
    {
        /// <summary>
        /// Numbers are persisted; append new kinds rather than renumbering.
        /// </summary>
        Conformity = 0,
        InventoryData = 1,
        MonitoringRule = 2,
        Group = 3,

        // Names the policy engine, pages and recipe queries use for the conditions above; same values.
        CONFIGURATION = Conformity,
        Inventory = InventoryData,
        MONITORING = MonitoringRule,
        Rule = MonitoringRule
    }
}
