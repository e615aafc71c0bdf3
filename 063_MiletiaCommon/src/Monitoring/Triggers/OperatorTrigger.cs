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
        NotFinds = NotLike
    }
}
