namespace Miletia.Common.Conformity
{
    /// <summary>
    /// No explicit numbers, so new operators must be added at the end only.
    /// </summary>
    public enum ConformityOperatorType
    {
        Equal,
        Less,
        LessEqual,
        Greater,
        GreaterEqual,
        Different,
        Like,
        From,
        Between,
        NotEqual,
        NotLike,
        Published,
        NotPublished,
        NotHavingIncident,
        Notinlist,
        UnSelected,

        /// <summary>
        /// Spelling variant, same value.
        /// </summary>
        Notequal = NotEqual
    }
}
