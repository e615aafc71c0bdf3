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
        Activation = 4,
        NoActivation = 5,
        Both = 6,
        AllItems = 7,
        Enumeration = 8,
        Each = 9,
        One = 10,
        String = 11,
        Value = 12
    }
}
