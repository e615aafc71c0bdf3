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
        Custom = 9,
        RULE_ADD = 10,
        RULE_ADDED = 11,
        RULE_REMOVE = 12,
        RULE_REMOVED = 13,
        NotIn = 14,

        // Names the policy engine and pages use for the values above; same values.
        CONFORM = Compliant,
        CONFORMITY_COMPLIANT = Compliant,
        NOT_CONFORM = NotCompliant,
        CONFORMITY_NOTCOMPLIANT = NotCompliant,
        IN_FAILURE = Incident,
        MONITORING_INCIDENT = Incident,
        NOT_IN_FAILURE = NotIncident,
        MONITORING_NOTINCIDENT = NotIncident,
        ASSIGNED = Published,
        MONITORING_PUBLISHED = Published,
        NOT_ASSIGNED = NotPublished,
        MONITORING_NOTPUBLISHED = NotPublished
    }
}
