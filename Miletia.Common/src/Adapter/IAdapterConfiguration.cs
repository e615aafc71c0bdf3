/*
 * Adapter for agent commands that also returns its configuration as a list of commands.
 */
using Miletia.Common.Command;
using Miletia.Common.Models;

namespace Miletia.Common.Adapter
{
    public interface IAdapterConfiguration : IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        System.Collections.Generic.IList<ICommand<IModelCommand>> GetConfiguration();
    }
}
