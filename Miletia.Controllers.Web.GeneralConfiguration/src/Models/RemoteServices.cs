/*
 * Plain settable data holder describing one agent, keyed by a Guid, with flags for online state,
 * which remote-access services are available, whether ports are set, and what the user may use.
 */
using System;
using System.Web;

namespace Miletia.Controllers.Web.GeneralConfiguration.Models
{
    public class RemoteServices
    {
        public Guid AgentIdentifier { get; set; }

        public bool IsOnline { get; set; }

        public bool RemoteDesktopAvailable { get; set; }

        public bool SecureShellAvailable { get; set; }

        public bool TeamViewerAvailable { get; set; }

        public bool VNCAvailable { get; set; }

        public bool ProViewerAvailable { get; set; }

        public bool PortsSet { get; set; }

        /// <summary>
        /// These permission flags are independent of the availability flags above; this class never
        /// links them, so callers must check both.
        /// </summary>
        public bool UserCanUseProviewer { get; set; }

        public bool UserCanUseOtherRemoteServices { get; set; }
    }
}
