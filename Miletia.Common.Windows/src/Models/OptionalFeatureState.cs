namespace Miletia.Common.Windows.Models
{
    /// <summary>
    /// Install state of a Windows optional feature, as reported by Win32_OptionalFeature.InstallState.
    /// </summary>
    public enum OptionalFeatureState : uint
    {
        Installed = 1,
        Disabled = 2,
        Absent = 3,
        Unknown = 4
    }
}
