namespace Miletia.Manager.Engines.PatchApplications
{
    /// <summary>
    /// Minimal package information returned by the winget API for an application match
    /// </summary>
    public class PackageMinimalInfo
    {
        /// <summary>
        /// Gets or sets the package identifier
        /// </summary>
        public string PackageName { get; set; }

        /// <summary>
        /// Gets or sets the package publisher
        /// </summary>
        public string Publisher { get; set; }

        /// <summary>
        /// Gets or sets the winget package identifier
        /// </summary>
        public string PackageIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the package version available in winget
        /// </summary>
        public string PackageVersion { get; set; }

        /// <summary>
        /// Gets or sets the version currently installed (echoed back by the winget API)
        /// </summary>
        public string InstalledVersion { get; set; }
    }

    /// <summary>
    /// Model used to search a package in the winget API
    /// </summary>
    public class PackageSearch
    {
        /// <summary>
        /// Gets or sets the publisher to search
        /// </summary>
        public string Publisher { get; set; }

        /// <summary>
        /// Gets or sets the package name to search
        /// </summary>
        public string PackageName { get; set; }

        /// <summary>
        /// Gets or sets the id of the global application in the inventory
        /// </summary>
        public int ApplicationId { get; set; }

        /// <summary>
        /// Gets or sets the package version currently installed
        /// </summary>
        public string InstalledVersion { get; set; }
    }
}
