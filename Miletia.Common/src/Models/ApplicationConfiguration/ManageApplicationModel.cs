using System;

namespace Miletia.Common.Models.ApplicationConfiguration
{
    /// <summary>
    /// Installer to download and run with Parameters.
    /// </summary>
    [Serializable]
    public class ManageApplicationModel : ModelTransfer
    {

        public InstallMode InstallMode { get; set; }

        public InstallType Type { get; set; }

        public string Parameters { get; set; }
    }
}
