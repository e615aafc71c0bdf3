namespace Miletia.Common.Conformity
{
    /// <summary>
    /// Stored by position, so Custom stays even though unused.
    /// </summary>
    public enum ConformityValueType
    {
        /// <summary>
        /// Any means if one value in list is OK, triggers conformity
        /// </summary>
        Any, // 0

        /// <summary>
        /// All means all values in list must macth rule to trigger conformity
        /// </summary>
        All, // 1

        /// <summary>
        /// Custom possibility not used anymore
        /// </summary>
        Custom, // 2
        /// <summary>
        /// Takes value 3 implicitly.
        /// </summary>
        None,

        // Value types the conformity engine and pages use, numbered after None; kept distinct
        // because the pages list the members with Enum.GetValues.
        Enumeration = 8,
        String = 11,
        Value = 12,

        // Names the conformity engine and pages use for the scopes above; same values (the
        // pages' Any, Each and One, the engine's Both, Activation and NoActivation; a rule with
        // no scope, as on a list's identifying value, is None, the engine's AllItems).
        Both = Any,
        Activation = All,
        Each = All,
        NoActivation = Custom,
        One = Custom,
        AllItems = None
    }
}
