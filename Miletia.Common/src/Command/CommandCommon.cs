/*
 * Serializable typed command base that adds a settable web client URL to the model command.
 */
namespace Miletia.Common.Command
{
    using Miletia.Common.Models;
    using System;

    [Serializable]
    public abstract class CommandCommon<T> : Command<T>, ICommandCommon<T> where T : IModelCommand
    {
        public string WebClientUrl { get; set; }
    }
}
