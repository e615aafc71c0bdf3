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
        None
    }
}
