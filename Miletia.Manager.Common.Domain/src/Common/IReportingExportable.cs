/*
 * Lets a type supply its own string value for reporting exports.
 */
namespace Miletia.Manager.Common.Domain.Common
{
    public interface IReportingExportable
    {
        string GetExportableValue();
    }
}
