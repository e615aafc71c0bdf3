/*
 * Adapter for agent commands that also returns its inventory as a list of commands.
 */
using Miletia.Common.Command;
using Miletia.Common.Models;

namespace Miletia.Common.Adapter
{
    public interface IAdapterInventory : IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        System.Collections.Generic.IList<ICommand<IModelCommand>> GetInventory();
    }
}
