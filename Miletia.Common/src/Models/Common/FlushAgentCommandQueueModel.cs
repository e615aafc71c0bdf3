/*
 * A command with only the message number, text and parameters; it carries no other data.
 */
using System;

namespace Miletia.Common.Models.Common
{
    [Serializable()]
    public class FlushAgentCommandQueueModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public String Message { get; set; }
    }
}
