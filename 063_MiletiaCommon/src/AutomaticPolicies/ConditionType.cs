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
        MonitoringRule = 2
    }
}
