namespace Miletia.Common.Manager.CustomTask
{
    public enum TaskEngineType
    {
        WindowsAgent = 0,
        LinuxAgent = 1,
        WindowsVNC,
    }
}
