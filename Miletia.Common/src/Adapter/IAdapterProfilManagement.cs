/*
 * Adapter contract that adds two export operations, for configuration and inventory. Each maps a
 * command model to a result model.
 */
using Miletia.Common.Command;
using Miletia.Common.Models;

namespace Miletia.Common.Adapter
{
    public interface IAdapterProfilManagement : IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        IModel ExportConfiguration(IModelCommand model);
        IModel ExportInventory(IModelCommand model);
    }
}
