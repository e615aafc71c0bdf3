/*
 * Two members, And (0) and Or (1), numbered by declaration order.
 */
namespace Miletia.ReportingEngine.Grid
{
    public enum GridFiltersLinker
    {
        And, Or
    }
}
