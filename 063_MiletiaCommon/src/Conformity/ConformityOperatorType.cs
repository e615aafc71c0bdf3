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
        Notequal = NotEqual,

        // Spelling variants the conformity engine and the policy pages use, same values.
        Lesser = Less,
        LesserOrEqualThan = LessEqual,
        Greather = Greater,
        GreatherOrEqualThan = GreaterEqual,
        NoLike = NotLike,
        PublishedRule = Published,
        NotPublishedRule = NotPublished,

        // Operators the list above lacks (numbered explicitly after UnSelected).
        Interval = 16,
        Range = 17,
        RangeDate = 18,
        BetweenEqual = 19,
        Never = 20,
        Normal = 21,
        Active = 22,
        Enabled = 23,
        Disabled = 24,
        Unknown = 25
    }
}
