/*
 * Adapter contract that adds one operation taking a command model and returning a result model.
 */
using Miletia.Common.Command;
using Miletia.Common.Models;

namespace Miletia.Common.Adapter
{
    public interface IAdapterApplicationConfiguration: IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        IModel ExecuteShell(IModelCommand model);
    }
}
