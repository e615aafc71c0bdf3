/*
 * Fourteen filter operators, implicitly numbered 0 to 13 in declaration order.
 */
namespace Miletia.ReportingEngine.Grid
{
    public enum GridFilterOperator
    {
        Equal, NotEqual, LessThan, LessOrEqual, GreaterThan, GreaterOrEqual, BeginWith, NotBeginWith,
        IsIn, IsNotIn, EndWith, NotEndWith, Contains, NotContain
    }
}
