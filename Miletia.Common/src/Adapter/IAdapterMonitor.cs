/*
 * Adapter contract that adds one dump operation mapping a command model to a result model.
 */
using Miletia.Common.Command;
using Miletia.Common.Models;

namespace Miletia.Common.Adapter
{
    public interface IAdapterMonitor : IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        IModel Dump(IModelCommand model);
    }
}
