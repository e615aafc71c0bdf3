/*
 * Model implementing IModelCommand that carries an error code, a message, and a message number
 * with its string parameters; the empty constructor lets serializers create it.
 */
using System.Xml.Serialization;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Utils;
using Miletia.Engine.Pulse;

namespace Miletia.Common.Command
{
    public class CommandError : IModelCommand
    {
        #region Properties
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public int Error { get; set; }

        public string Message { get; set; }
        #endregion

        #region Constructor
        public CommandError()
        {
        }
        #endregion
    }
}
