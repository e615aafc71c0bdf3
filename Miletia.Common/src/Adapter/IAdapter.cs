using Miletia.Common.Models;
using Miletia.Common.Command;
using Miletia.Common.Agent;

namespace Miletia.Common.Adapter
{ 
    /// <summary>
    /// Contravariant in T, so an adapter for a general command type can stand in for a more
    /// specific one.
    /// </summary>
    public interface IAdapter<in T>
    {
        IModel Do(T command);

        IExecutor AgentService { get; }
        bool IsAvailable();
    }

    /// <summary>
    /// An adapter of agent commands, as loaded and keyed by its Guid.
    /// </summary>
    public interface IAdapter : IAdapter<ICommand<IModelCommand>>
    {
    }
}
