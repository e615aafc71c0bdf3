/*
 * Adds a settable web client URL to the covariant typed command contract.
 */
namespace Miletia.Common.Command
{
    using Miletia.Common.Models;

    public interface ICommandCommon<out T> : ICommand<T> where T : IModelCommand
    {
        string WebClientUrl { get; set; }
    }
}
