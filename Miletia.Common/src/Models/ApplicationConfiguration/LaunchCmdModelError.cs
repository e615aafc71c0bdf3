using System;
using System.Collections.Generic;

namespace Miletia.Common.Models.ApplicationConfiguration
{
    /// <summary>
    /// Failed run of a script, with what it printed.
    /// </summary>
    [Serializable]
    public class LaunchCmdModelError : ModelError, IShellOutputModel
    {

        public int? ExitCode { get; set; }

        public int EncodingCodePage { get; set; }

        public IList<byte[]> Output { get; set; }
    }
}
