#region

using System;
using Miletia.Async;

#endregion

namespace Miletia.LicenseEngine.Models
{
    /// <summary>
    ///     Describe license registration
    /// </summary>
    public class RegistrationInfo : IAsyncRequestData
    {
        /// <summary>
        ///     Display landingpage in the web interface
        /// </summary>
        public bool DisplayLandingPage { get; set; }

        /// <summary>
        ///     Number of activated agent
        /// </summary>
        public int LicensedDevices { get; set; }

        /// <summary>
        ///     Number of seat allowed
        /// </summary>
        public int SeatsQuantity { get; set; }

        /// <summary>
        ///     Registration level enumeration value
        /// </summary>
        public int RegistrationLevel { get; set; }

        /// <summary>
        ///     Registration level name value
        /// </summary>
        public string RegistrationLevelName { get; set; }

        /// <summary>
        ///     License expiration date
        /// </summary>
        public DateTime ExpirationDate { get; set; }

        /// <summary>
        ///     Number of discoveried device
        /// </summary>
        public int DiscoveredAgents { get; set; }

        /// <summary>
        ///     Number of activated device
        /// </summary>
        public int TotalLicensedDevices { get; set; }
    }
}
