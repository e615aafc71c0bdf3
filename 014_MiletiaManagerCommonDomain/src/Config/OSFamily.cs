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
        Android = 4
    }
}
