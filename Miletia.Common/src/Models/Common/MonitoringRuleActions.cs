namespace Miletia.Common.Models.Common
{
    /// <summary>
    /// Request types handled by monitoring rule commands.
    /// </summary>
    public enum MonitoringRuleActions
    {
        Response,
        AddRule,
        RemoveRule,
        GetRules,
        GenerateFakeData,
        RemoveAllRules,
        Edit,
        RemoveRuleCascade,
        StopRulesAndRemove,

        // Names the manager's adapters and publishers use for the actions above; same values.
        Add = AddRule,
        START = AddRule,
        Remove = RemoveRule,
        Delete = RemoveRule,
        STOP = RemoveRule,
        RUNCE = RemoveRuleCascade,
        GetAll = GetRules,
        GenerateExample = GenerateFakeData
    }
}
