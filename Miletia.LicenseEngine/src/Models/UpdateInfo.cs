/*
 * Pairs a software identifier with a version number.
 */
#region

using System;

#endregion

namespace Miletia.LicenseEngine.Models
{
    public class UpdateInfo
    {
        public Guid SoftwareId { get; set; }
        public Version Version { get; set; }
    }
}
