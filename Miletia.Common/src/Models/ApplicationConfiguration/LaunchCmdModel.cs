using System;
using System.Collections.Generic;

namespace Miletia.Common.Models.ApplicationConfiguration
{
    /// <summary>
    /// Script or command line to run; the run fills ExitCode and Output.
    /// </summary>
    [Serializable]
    public class LaunchCmdModel : ModelTransfer, IShellOutputModel
    {
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }

        public string Parameters { get; set; }

        public int Timeout { get; set; }

        public ScriptType Type { get; set; }

        public string WorkingDirectory { get; set; }

        public int? ExitCode { get; set; }

        public int EncodingCodePage { get; set; }

        public IList<byte[]> Output { get; set; }
    }
}
