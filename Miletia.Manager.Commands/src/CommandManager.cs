/*
 * Abstract generic base from which each manager command takes its IModelCommand payload type.
 */
using System;
using Miletia.Common.Commands;
using Miletia.Common.Models;

namespace Miletia.Manager.Commands
{
    [Serializable]
    public abstract class CommandManager<T> : Command<T>, ICommandManager<T> where T : IModelCommand
    {
        protected CommandManager()
        { }
    }
}
