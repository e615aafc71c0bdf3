/*
 * Extends IModelCommand with a read-write MonitoringAlertResultMap of monitoring values.
 */
using Miletia.Common.Commands;
using Miletia.Common.Models;

namespace Miletia.Manager.Commands
{
    public interface IModelCommandMonitoring : IModelCommand
    {
        MonitoringAlertResultMap MonitoringValues { get; set; }
    }
}
