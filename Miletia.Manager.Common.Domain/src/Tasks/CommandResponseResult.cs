/*
 * Carries a command's outcome as a state plus a numbered message with parameters; subclasses add
 * command-specific data.
 */
using System;
using Miletia.Common.Models;
using Newtonsoft.Json;

namespace Miletia.Manager.Common.Domain.Tasks
{
    [Serializable]
    public class CommandResponseResult
    {
        public String Message { get; set; }
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }

        public CommandResponseResultState State { get; set; }

        /// <summary>
        /// Json.NET uses this private constructor when it deserializes the class.
        /// </summary>
        [JsonConstructor]
        private CommandResponseResult()
        {
        }

        public CommandResponseResult(CommandResponseResultState state, IModel model = null)
        {
            State = state;
            Message = model?.Message;
            // With a null model, Message and MessageParams stay null and MessageNumber falls back
            // to 0.
            MessageNumber = model?.MessageNumber ?? 0 ;
            MessageParams = model?.MessageParams;
        }

        /// <summary>
        /// Always sets the Error state and leaves Message null.
        /// </summary>
        public CommandResponseResult(int messageNumber, params string[] messageParams)
        {
            State = CommandResponseResultState.Error;
            MessageNumber = messageNumber;
            MessageParams = messageParams;
        }
    }
}
