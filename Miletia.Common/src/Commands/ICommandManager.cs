using Miletia.Common.Command;
using Miletia.Common.Models;

namespace Miletia.Common.Commands
{
    /// <summary>
    /// Command run by the manager itself.
    /// </summary>
    public interface ICommandManager<out T> : ICommand<T> where T : IModelCommand
    {
    }
}
