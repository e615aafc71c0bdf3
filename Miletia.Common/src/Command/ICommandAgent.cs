using Miletia.Common.Models;

namespace Miletia.Common.Command
{
    /// <summary>
    /// Command run by the agent service.
    /// </summary>
    public interface ICommandAgent<out T> : ICommand<T> where T : IModelCommand
    {
    }
}
