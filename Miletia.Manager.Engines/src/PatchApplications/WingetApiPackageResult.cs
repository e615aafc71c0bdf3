using System.Collections.Generic;
using Newtonsoft.Json;

namespace Miletia.Manager.Engines.PatchApplications
{
    /// <summary>
    /// Local winget API response for a given application package search
    /// </summary>
    public class WingetApiPackageResult
    {
        /// <summary>
        /// Package name reported by the winget API
        /// </summary>
        [JsonProperty("packageName")]
        public string PackageName { get; set; }

        /// <summary>
        /// Matching packages returned by the winget API
        /// </summary>
        [JsonProperty("packages")]
        public List<WingetApiPackage> Packages { get; set; }
    }

    /// <summary>
    /// Metadata for a winget package as returned by the local API.
    /// </summary>
    public class WingetApiPackage
    {
        /// <summary>
        /// Unique identifier used by this API
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Winget package identifier
        /// </summary>
        [JsonProperty("packageIdentifier")]
        public string PackageIdentifier { get; set; }

        /// <summary>
        /// Package version provided by the winget source
        /// </summary>
        [JsonProperty("packageVersion")]
        public string PackageVersion { get; set; }

        /// <summary>
        /// Package locale associated with the winget entry
        /// </summary>
        [JsonProperty("packageLocale")]
        public string PackageLocale { get; set; }

        /// <summary>
        /// Publisher information provided by winget
        /// </summary>
        [JsonProperty("publisher")]
        public string Publisher { get; set; }

        /// <summary>
        /// Official publisher website
        /// </summary>
        [JsonProperty("publisherUrl")]
        public string PublisherUrl { get; set; }

        /// <summary>
        /// Official publisher support page
        /// </summary>
        [JsonProperty("publisherSupportUrl")]
        public string PublisherSupportUrl { get; set; }

        /// <summary>
        /// Additional author information if available
        /// </summary>
        [JsonProperty("author")]
        public string Author { get; set; }

        /// <summary>
        /// Display name used by winget
        /// </summary>
        [JsonProperty("packageName")]
        public string PackageName { get; set; }

        /// <summary>
        /// Official package landing page
        /// </summary>
        [JsonProperty("packageUrl")]
        public string PackageUrl { get; set; }

        /// <summary>
        /// License name reported by winget
        /// </summary>
        [JsonProperty("license")]
        public string License { get; set; }

        /// <summary>
        /// URL to the package license
        /// </summary>
        [JsonProperty("licenseUrl")]
        public string LicenseUrl { get; set; }

        /// <summary>
        /// Copyright statement associated with the package
        /// </summary>
        [JsonProperty("copyright")]
        public string Copyright { get; set; }

        /// <summary>
        /// URL that references the copyright notice
        /// </summary>
        [JsonProperty("copyrightUrl")]
        public string CopyrightUrl { get; set; }

        /// <summary>
        /// Short description of the package
        /// </summary>
        [JsonProperty("shortDescription")]
        public string ShortDescription { get; set; }

        /// <summary>
        /// Full package description
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }
    }
}
