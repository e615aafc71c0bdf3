using Miletia.Common.Models;

namespace Miletia.Common.Command
{
    /// <summary>
    /// Command carrying a file transfer.
    /// </summary>
    public interface ICommandTransfer<out T> : ICommand<T> where T : IModelTransfer
    {
    }
}
