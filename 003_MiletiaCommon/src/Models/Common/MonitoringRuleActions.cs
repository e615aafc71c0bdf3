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
        RemoveAllRules
    }
}
