/*
 * Adds a typed Model; out T lets ICommand<Derived> pass as ICommand<IModelCommand>.
 */
using Miletia.Common.Models;
using Miletia.Common.Notification;

namespace Miletia.Common.Command
{
    public interface ICommand<out T> : ICommand where T : IModelCommand
    {
        T Model { get; }
    }
}
