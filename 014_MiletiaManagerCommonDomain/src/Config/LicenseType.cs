namespace Miletia.Manager.Common.Domain.Config
{
    /// <summary>
    /// Manager takes the implicit value 1.
    /// </summary>
    public enum LicenseType
    {
        Embedded = 0,
        Manager,
        // Names used by callers; they follow the stored ones. A licensed agent is stored as 0
        // (reporting and device-list filters read Licence = 0).
        Full = Embedded,
        FULL = Full,
        FullLicense = Full,
        Agent = 3,
        Free = 4,
        LicenseUndefined = 5,
        Permanent = 6,
        Registered = 7,
        TrialLimited = 8,
        Unknown = 9,
        Unlicenced = 10,
        standard = 11,
        NotAnObstacle = 12
    }
}
