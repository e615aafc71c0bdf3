using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// One installed application.
    /// </summary>
    [Serializable]
    public class ApplicationsModel : IModelCommand
    {
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        public string Publisher { get; set; }

        public DateTime? InstallDate { get; set; }

        public string InstalledSize { get; set; }

        public string Architecture { get; set; }

        public string Description { get; set; }

        public string Section { get; set; }

        public string UninstallParameter { get; set; }

        public UninstallOptions uninstallerOption { get; set; }
    }
}
