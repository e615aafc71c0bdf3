/*
 * A typed command that also carries a settable web client URL.
 */
using Miletia.Common.Models;

namespace Miletia.Common.Command
{
    public interface ICommandCommon<out T> : ICommand<T> where T : IModelCommand
    {
        string WebClientUrl { get; set; }
    }
}
