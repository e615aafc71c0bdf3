/*
 * Contract of two settable boolean flags: Inverse and GroupFilter.
 */
namespace Miletia.ReportingEngine.Query.Filters
{
    public interface IQueryFilter
    {
        bool Inverse { get; set; }
        bool GroupFilter { get; set; }
    }
}
