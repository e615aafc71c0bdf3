namespace Miletia.Manager.Common.Domain.Config
{
    /// <summary>
    /// Manager takes the implicit value 1.
    /// </summary>
    public enum LicenseType
    {
        Embedded = 0,
        Manager,
        // Names used by callers for the two stored kinds: an agent device is stored as 0
        // (reporting and device-list filters read Licence = 0, conformity refuses "the manager"
        // for Licence != Agent), the manager's own device as 1.
        Full = Embedded,
        FULL = Full,
        FullLicense = Full,
        Agent = Full,
        Free = Full,
        LicenseUndefined = Full,
        Permanent = Full,
        TrialLimited = Full,
        Unlicenced = Full,
        NotAnObstacle = Full,
        Registered = Manager,
        standard = Manager,
        Unknown = Manager
    }
}
