using System;
using Miletia.Common.Agent;

namespace Miletia.Web.Manager.Extension
{
    /// <inheritdoc />
    /// <summary>
    /// Represents a IManagerExtension dispatcher implementation
    /// </summary>
    public interface IDispatcherExtension : IManagerExtension
    {
        /// <summary>
        /// Identifies the manager this dispatcher works for.
        /// </summary>
        Guid ManagerGuid { get; }
        /// <summary>
        /// Executor used by this dispatcher.
        /// </summary>
        IExecutor Executor { get; }
    }
}
