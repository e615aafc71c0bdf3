namespace Miletia.Common.Models.GeneralConfiguration
{
    /// <summary>
    /// Power action on the device.
    /// </summary>
    public enum ShutDown
    {
        Shutdown,
        Reboot,
        LogOff,
        ForcedShutdown,
        ForcedReboot,
        ForcedPowerOff,
        ForcedRebootOnly,
        ForceLogOff,
        ForceShutDown,
        PoweredOff,
        REBOOT,
        RebootAfterLowMemoryCritical,
        RebootCompulsorily,
        RebootNoFastBoot,
        ShutDown,
        SoftReboot,
        SoftwareReboot,
        SuspendToRam,
        WakeOnLan,
        ShowScreenSaver,
        HideScreenSaver
    }
}
