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

        // Names the conformity engine, dialog and pages use for the operators above, same values:
        // the ranges of numbers, sizes, versions and dates are Between; a monitoring rule is
        // published (Enabled), not published (Disabled) or without an open incident (Active, Normal).
        Interval = Between,
        Range = Between,
        RangeDate = Between,
        Enabled = Published,
        Disabled = NotPublished,
        Active = NotHavingIncident,
        Normal = NotHavingIncident,

        // Operators the list above lacks (numbered explicitly after UnSelected).
        BetweenEqual = 19,
        Never = 20,
        Unknown = 25
    }
}
