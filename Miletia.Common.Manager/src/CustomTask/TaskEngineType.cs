/*
 * Lists the task engine kinds, with alias names that map the web manager's option and update-page
 * names onto the same three values.
 */
namespace Miletia.Common.Manager.CustomTask
{
    public enum TaskEngineType
    {
        WindowsAgent = 0,
        LinuxAgent = 1,
        /// <summary>
        /// Implicitly 2, one more than LinuxAgent.
        /// </summary>
        WindowsVNC,
        // Names of the web manager's options (Miletia.Web.Manager).
        WINDOWS = WindowsAgent,
        LINUX = LinuxAgent,
        VNC = WindowsVNC,
        // Names of the web manager's agent update page (Miletia.Web.Manager).
        AgentWindowsUpdater = WindowsAgent,
        AgentLinuxUpdater = LinuxAgent,
        VncUpdater = WindowsVNC,
    }
}
