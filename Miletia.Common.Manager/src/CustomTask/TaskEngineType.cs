namespace Miletia.Common.Manager.CustomTask
{
    public enum TaskEngineType
    {
        WindowsAgent = 0,
        LinuxAgent = 1,
        WindowsVNC,
        // Names of the web manager's options (073).
        WINDOWS = WindowsAgent,
        LINUX = LinuxAgent,
        VNC = WindowsVNC,
        // Names of the web manager's agent update page (073).
        AgentWindowsUpdater = WindowsAgent,
        AgentLinuxUpdater = LinuxAgent,
        VncUpdater = WindowsVNC,
    }
}
