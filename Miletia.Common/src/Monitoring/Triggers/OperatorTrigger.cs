namespace Miletia.Common.Monitoring.Triggers
{
    /// <summary>
    /// Operator for a condition
    /// </summary>
    public enum OperatorTrigger
    {
        /// <summary>
        /// Equal operator
        /// </summary>
        Equal = 0,

        /// <summary>
        /// Less operator
        /// </summary>
        Less = 1,

        /// <summary>
        /// Less or equal operator
        /// </summary>
        LessEqual = 2,

        /// <summary>
        /// Greater operator
        /// </summary>
        Greater = 3,

        /// <summary>
        /// Greater or equal operator
        /// </summary>
        GreaterEqual = 4,

        /// <summary>
        /// Different operator
        /// </summary>
        Different = 5,

        /// <summary>
        /// Like operator
        /// </summary>
        Like = 6,

        /// <summary>
        /// Not like operator
        /// </summary>
        NotLike = 7,

        /// <summary>
        /// Other names of the operators above, same values.
        /// </summary>
        Equals = Equal,
        Under = Less,
        LowerThan = Less,
        UnderEquals = LessEqual,
        Upper = Greater,
        GreaterThan = Greater,
        UpperEquals = GreaterEqual,
        Differs = Different,
        StringContains = Different,
        Finds = Like,
        NotFinds = NotLike,

        /// <summary>
        /// Names the manager's rules use, same values; the percent and wording forms compare a
        /// value written with "%" or as text, which the triggers already handle.
        /// </summary>
        EQUAL = Equal,
        LESS_THAN = Less,
        LESS_THAN_EQUAL = LessEqual,
        MORE_THAN = Greater,
        MORE_THAN_EQUAL = GreaterEqual,
        DIFFERENT = Different,
        LIKE = Like,
        NOTLIKE = NotLike,
        PERCENT_LOWER = Less,
        PERCENT_GREATER = Greater,
        WORDING_DIFFERENT = Different,

        /// <summary>
        /// Names the incident summary uses: case variants of the operators above, and operators
        /// the list lacks (numbered after NotLike).
        /// </summary>
        equals = Equal,
        greater = Greater,
        lesser = Less,
        contains = Like,
        isDefined = 8,
        isFalse = 9,
        isTrue = 10,
        regex = 11
    }
}
