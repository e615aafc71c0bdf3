/*
 * A command result that adds an optional exit code, the code page of the output, and the output as
 * a list of byte-array chunks.
 */
using Miletia.Common.Models;
using System.Collections.Generic;

namespace Miletia.Manager.Common.Domain.Tasks
{
    public class ShellCommandResponse : CommandResponseResult
    {
        public int? ExitCode { get; set; }
        public int EncodingCodePage { get; set; }
        public IList<byte[]> Output { get; set; }

        public ShellCommandResponse(CommandResponseResultState state, IModel model) : base(state, model)
        {
        }
    }
}
