using System;
using Miletia.Common.Models.GeneralConfiguration.Miscellaneous;

namespace Miletia.Common.Models.GeneralConfiguration
{
    /// <summary>
    /// The remote-access tools found on the device; a tool that could not be read stays null.
    /// </summary>
    [Serializable]
    public class RemoteServicesModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }
        public RemoteDesktopInfo RemoteDesktop { get; set; }
        public VncInfo VNC { get; set; }
        public TeamViewerInfo TeamViewer { get; set; }
        public SecureShellInfo SecureShell { get; set; }
        public ProViewerInfo ProViewer { get; set; }
    }
}
