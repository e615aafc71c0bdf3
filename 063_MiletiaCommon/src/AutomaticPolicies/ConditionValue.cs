namespace Miletia.Common.AutomaticPolicies
{
    /// <summary>
    /// Condition Automatic Policies - List of available conditions
    /// </summary>  
    public enum ConditionValue
    {
        /// <summary>
        /// Values pair as positive and negative forms; Any and Custom stand apart.
        /// </summary>
        Enabled = 0,
        Disabled = 1,
        Published = 2,
        NotPublished = 3,
        Compliant = 4,
        NotCompliant = 5,
        Incident = 6,
        NotIncident = 7,
        Any = 8,
        Custom = 9
    }
}
