/*
 * Builds the Windows start info for the reflector and websockify executables found in the
 * manager's directories; neither process uses the shell.
 */
using System.Diagnostics;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.VncProxyEngine
{
    public class VncProxyWin : VncProxy
    {
        public VncProxyWin(AgentPoco agentPoco)
            : base(agentPoco)
        {
        }

        /// <summary>
        /// Formatting the arguments calls CreatePasswordFile and CreateConfigFile, so building this
        /// start info writes both files. The log file name carries Port, and -l receives
        /// ViewerPort.
        /// </summary>
        protected override ProcessStartInfo ConfigureReflectorProcess()
        {
            return new ProcessStartInfo(string.Format("\"{0}{1}.exe\"", VncProxyManager.ReflectorDirectory, VncProxy.REFLECTOR_NAME))
            {
                WorkingDirectory = VncProxyManager.ReflectorDirectory,
                Arguments = string.Format(
                        "-f 3 -g \"{0}log{1}.log\" -l {2} -p \"{3}\" \"{4}\"",
                        VncProxyManager.LogsDirectory, this.Port, this.ViewerPort, CreatePasswordFile(),
                        CreateConfigFile()),
                UseShellExecute = false,
                CreateNoWindow = true
            };
        }

        /// <summary>
        /// Passes the websocket port and then the viewer port, each prefixed with a colon. For
        /// example, "5901" and 5900 give ":5901 :5900".
        /// </summary>
        protected override ProcessStartInfo ConfigureWebsockifyProcess()
        {
            return new ProcessStartInfo(string.Format("\"{0}{1}.exe\"", VncProxyManager.WebsockifyDirectory, VncProxy.WEBSOCKIFY_NAME))
            {
                Arguments = string.Format(":{0} :{1}", this.WebsockifyPort, this.ViewerPort),
                UseShellExecute = false
            };
        }
    }
}
