using Miletia.Common.Models;

namespace Miletia.Common.Command
{
    /// <summary>
    /// Command run by the tray of the logged-on user.
    /// </summary>
    public interface ICommandTray<out T> : ICommand<T> where T : IModelCommand
    {
    }
}
