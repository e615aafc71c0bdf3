/*
 * A reporting query with a fixed identifier and a settable modified flag.
 */
namespace Miletia.Manager.Common.Domain.Common
{
    public interface IReportingQuery
    {
        string QueryIdentifier { get; }
        bool Modified { get; set; }
    }
}
