using System;
using Miletia.Common.Models.Common;

namespace Miletia.Common.Models.Monitor
{
    /// <summary>
    /// Diagnostic dump of the agent: its configuration files, plus its logs and the system logs
    /// when asked; the agent zips them (TargetPath) and uploads the archive.
    /// </summary>
    [Serializable]
    public class DumpModel : UploadModel
    {
        public bool AgentLog { get; set; }

        public bool WindowsLog { get; set; }
    }
}
