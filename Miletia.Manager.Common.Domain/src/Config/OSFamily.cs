namespace Miletia.Manager.Common.Domain.Config
{
    /// <summary>
    /// Unspecified is zero, so an unset family reads as Unspecified.
    /// </summary>
    public enum OSFamily
    {
        Unspecified = 0,
        Windows = 1,
        Linux = 2,
        MacOS = 3,
        Android = 4,
        // Names used by callers for the same families keep their stored numbers; others follow.
        Unknown = Unspecified,
        WINDOWS = Windows,
        OS_Windows = Windows,
        LINUX = Linux,
        OS_Linux = Linux,
        Mac = MacOS,
        OSX = MacOS,
        SERVER = 5,
        ThirdParty = 6,
        // Name the web manager's database upgrade (Miletia.Web.Manager) uses for an unset family.
        None = Unspecified
    }
}
